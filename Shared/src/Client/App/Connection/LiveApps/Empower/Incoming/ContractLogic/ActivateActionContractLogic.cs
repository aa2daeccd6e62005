using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class ActivateActionContractLogic : ContractLogicBase {
        private readonly UserActionContract _contract;

        public ActivateActionContractLogic(UserActionContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondUserAction<Action>(actionCenter, _contract.Id, action => action.Activate());
        }
    }
}
