using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Authentication.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginMfaCodeContractLogic : ContractLogicBase {
        private readonly LoginMfaCodeContract _contract;

        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondPendingAction<OnBoardingOtpAction>(actionCenter, action => {
                action.Otp = _contract.Pin;
                action.Submit();
            });
        }
    }
}
