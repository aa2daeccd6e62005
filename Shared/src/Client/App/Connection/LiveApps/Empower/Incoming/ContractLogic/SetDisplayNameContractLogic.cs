using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class SetDisplayNameContractLogic : ContractLogicBase {
        private readonly SetDisplayNameContract _contract;

        public SetDisplayNameContractLogic(SetDisplayNameContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.SetDisplayName(_contract.Name);
            return Done();
        }
    }
}
