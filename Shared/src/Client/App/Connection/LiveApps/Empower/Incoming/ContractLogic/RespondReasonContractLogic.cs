using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondReasonContractLogic : ContractLogicBase {
        private readonly RespondReasonContract _contract;

        public RespondReasonContractLogic(RespondReasonContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondUserAction<ReasonAction>(actionCenter, _contract.Id, action => {
                action.Reason = _contract.Reason;
                action.Submit();
            });
        }
    }
}
