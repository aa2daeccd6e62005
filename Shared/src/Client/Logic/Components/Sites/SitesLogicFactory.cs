using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedClaimsTokenConsumer;
        private readonly ICertificateProvider _certificateProvider;

        // needs what the gateway logics need: driver pipe, timeouts, token, device claims and certificate providers
        public SitesLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, TimeoutSettings timeoutSettings,
            ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedClaimsTokenConsumer, ICertificateProvider certificateProvider)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsTokenConsumer = untrustedClaimsTokenConsumer;
            _certificateProvider = certificateProvider;
        }

        public SitesLogic Create(SiteStatusProvider siteStatusProvider, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            var gatewayLogicFactory = new GatewayLogicFactory(_vpnCommunicationFactory, _timeoutSettings, _tokenProvider,
                _untrustedClaimsTokenConsumer, _certificateProvider, siteStatusProvider, userActionLifeCycleLogic);
            return new SitesLogic(gatewayLogicFactory, _tokenProvider);
        }
    }
}
