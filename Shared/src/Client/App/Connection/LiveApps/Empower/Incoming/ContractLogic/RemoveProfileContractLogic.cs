using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RemoveProfileContractLogic : ContractLogicBase {
        private readonly SetProfileContract _contract;

        public RemoveProfileContractLogic(SetProfileContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            Log.Info($"Removing profile '{_contract.Profile}'");
            actionCenter.ClearProfile();
            return Done();
        }
    }
}
