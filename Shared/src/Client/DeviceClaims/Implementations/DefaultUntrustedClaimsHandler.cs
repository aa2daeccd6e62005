using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations {
    /// <summary>
    /// The untrusted claims handler of a client that runs where its device scripts may run (headless service, user client).
    /// </summary>
    public class DefaultUntrustedClaimsHandler : UntrustedClaimsHandler {
        public DefaultUntrustedClaimsHandler(IActionCenterConsumer actionCenter, ISystemInformationProvider systemInformationProvider,
                                             IOnDemandClaimProvider demandClaimProvider, DeviceScriptHandler deviceScriptHandler, int scriptTimeout,
                                             int deviceClaimUpdateInterval, ClientType clientType) :
            base(actionCenter, systemInformationProvider, demandClaimProvider, deviceScriptHandler, scriptTimeout, deviceClaimUpdateInterval, clientType) {
        }

        protected override bool CanRunDeviceScripts() => true;
    }
}
