using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Communication;
using Shared.Vpn;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Builds the business logic with its component factories, which share one set of providers and Controller API.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _config;
        private readonly ITextCommunicationFactory _clientFactory;
        private readonly ActionCenter _actionCenter;
        private readonly ClientType _clientType;
        private readonly bool _alwaysOn;
        private readonly IVpnDevice _vpnDevice;

        public IVersionUpdateLogic VersionUpdateLogic { get; }

        /// <param name="clientFactory">the `evsatixdriver` pipe, for the driver and the gateways' control channels</param>
        /// <param name="vpnDevice">the proxy client's device in place of the driver (clientFactory: its control channels)</param>
        public LogicFactory(AppConfiguration config, ITextCommunicationFactory clientFactory, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ClientType clientType, bool alwaysOn, IVpnDevice vpnDevice = null)
        {
            _vpnDevice = vpnDevice;
            _config = config;
            _clientFactory = clientFactory;
            _actionCenter = actionCenter;
            VersionUpdateLogic = versionUpdateLogic;
            _clientType = clientType;
            _alwaysOn = alwaysOn;
        }

        public BusinessLogic CreateBusinessLogic(bool waitForReady, bool isPlap)
        {
            var timeoutSettings = _config.SettingsManager.TimeoutSettings;
            var tokenProvider = new TokenProvider();
            var certificateProvider = new CertificateProvider(_config.SecureStorage);
            var untrustedClaimsHandler = new DefaultUntrustedClaimsHandler(_actionCenter, _config.SystemInformationProvider,
                _config.DemandClaimProvider, _config.DeviceScriptHandler, timeoutSettings.RunScriptTimeout,
                timeoutSettings.DeviceClaimsUpdateInterval, _clientType);
            var deviceInfo = new DeviceInfo(_config.SystemInformationProvider, _clientType);
            var controllerApi = new ControllerApi(_config.SecureStorage, certificateProvider, tokenProvider, untrustedClaimsHandler,
                deviceInfo, timeoutSettings.ConnectionTimeout);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, _config.SecureStorage, tokenProvider,
                deviceInfo);

            return new BusinessLogic(
                new LoginLogicFactory(_config, _actionCenter, controllerLoginApi),
                new VpnDriverLogicFactory(_clientFactory, certificateProvider, controllerApi, _vpnDevice),
                new UserActionLogicFactory(_actionCenter, controllerApi, untrustedClaimsHandler),
                // Always-On keeps retrying the Controller like a service instead of signing out
                new ControllerLogicFactory(controllerApi, tokenProvider, certificateProvider, _clientType.IsService() || _alwaysOn),
                new SitesLogicFactory(_clientFactory, timeoutSettings, tokenProvider, untrustedClaimsHandler, certificateProvider),
                new SiteStatusProviderFactory(tokenProvider),
                new ClientIdleLogicFactory(controllerApi),
                new ClientAppsFactory(_actionCenter),
                new SetupLogic(_config.SettingsManager, controllerLoginApi, certificateProvider),
                _config, VersionUpdateLogic, tokenProvider, _actionCenter, certificateProvider, waitForReady, isPlap);
        }
    }
}
