using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class SetLocaleContractLogic : ContractLogicBase {
        private readonly SetLocaleContract _contract;

        public SetLocaleContractLogic(SetLocaleContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.SetLocale(_contract.Locale);
            return Done();
        }
    }
}
