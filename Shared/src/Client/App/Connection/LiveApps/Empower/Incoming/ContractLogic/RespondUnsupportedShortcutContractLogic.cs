using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondUnsupportedShortcutContractLogic : ContractLogicBase {
        private readonly RespondGenericContract _contract;

        public RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return Acknowledge(actionCenter, _contract.Id);
        }
    }
}
