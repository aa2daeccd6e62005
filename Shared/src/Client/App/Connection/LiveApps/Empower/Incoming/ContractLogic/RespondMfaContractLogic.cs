using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondMfaContractLogic : ContractLogicBase {
        private readonly RespondMfaContract _contract;

        public RespondMfaContractLogic(RespondMfaContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondUserAction<OtpAction>(actionCenter, _contract.Id, action => {
                action.Otp = _contract.Pin;
                action.Submit();
            });
        }
    }
}
