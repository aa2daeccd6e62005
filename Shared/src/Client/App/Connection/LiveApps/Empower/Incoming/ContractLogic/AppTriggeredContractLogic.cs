using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class AppTriggeredContractLogic : ContractLogicBase {
        private readonly AppTriggeredContract _contract;

        public AppTriggeredContractLogic(AppTriggeredContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.AppTriggered(_contract.Id);
            return Done();
        }
    }
}
