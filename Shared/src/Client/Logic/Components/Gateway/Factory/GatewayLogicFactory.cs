/*
 * Builds the gateway logic for one gateway of a site from the authorization data held by the token
 * provider. It finds the site's token by site name, then the gateway by name, and returns null if
 * either is missing, so entitlement data must already be stored. A control-channel factory is
 * created from the site's API version and the gateway's control-channel URL, then passed with a
 * backoff timeout to a new GatewayLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ICertificateProvider _certificateProvider;

        public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer, ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _certificateProvider = certificateProvider;
        }

        public IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
        {
            // siteId is matched against SiteInfo.Name. A null AuthorizationData, a missing site
            // token or a missing gateway all lead to the null return below.
            var token = _tokenProvider.AuthorizationData?.Tokens.Find(x => x.SiteInfo.Name == siteId);
            var gateway = token?.SiteInfo.Gateways.Find(x => x.Name == gatewayName);
            if (gateway == null)
            {
                return null;
            }

            // The control-channel factory shares the same token provider, remedy consumer and site
            // status provider as this factory, so both work from the same token state.
            var controlChannelFactory = new ControlChannelFactory(token.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer,
                _siteStatusProvider, _tokenProvider, gateway.ControlChannelUrl);

            var timeout = TimeoutSettings.CreateBackoffTimeout();
            Log.Info(debugName.CreateCallerLog("Connected on '" + gatewayName + "'"));
            return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _untrustedTokenConsumer, clientAppSource, timeout);
        }
    }
}
