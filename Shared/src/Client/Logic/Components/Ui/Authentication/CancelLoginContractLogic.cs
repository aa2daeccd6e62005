using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class CancelLoginContractLogic : ContractLogicBase {
        public CancelLoginContractLogic(EmptyContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondPendingAction<ILoginAction>(actionCenter, action => action.Cancel());
        }
    }
}
