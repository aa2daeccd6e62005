using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class AppCanceledContractLogic : ContractLogicBase {
        public AppCanceledContractLogic(AppCanceledContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            actionCenter.AppCanceled();
            return Done();
        }
    }
}
