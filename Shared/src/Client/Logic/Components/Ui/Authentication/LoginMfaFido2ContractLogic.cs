using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginMfaFido2ContractLogic : ContractLogicBase {
        public LoginMfaFido2ContractLogic(EmptyContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondPendingAction<OnBoardingOtpAction>(actionCenter, action => action.Submit());
        }
    }
}
