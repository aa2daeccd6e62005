using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class SetAutoSamlContractLogic : ContractLogicBase {
        private readonly SetAutoSamlContract _contract;

        public SetAutoSamlContractLogic(SetAutoSamlContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.SetAutoSaml(_contract.AutoSaml);
            return Done();
        }
    }
}
