using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class SetAutoStartContractLogic : ContractLogicBase {
        private readonly SetAutoStartContract _contract;

        public SetAutoStartContractLogic(SetAutoStartContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.SetAutoStart(_contract.AutoStart);
            return Done();
        }
    }
}
