using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginMfaPushContractLogic : ContractLogicBase {
        public LoginMfaPushContractLogic(EmptyContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            var action = actionCenter.GetPendingConsumerActions().OfType<OnBoardingOtpAction>().FirstOrDefault(pending => pending.Push);
            if (action == null) return Failed("No pending push on-boarding");

            action.Submit();
            return Done();
        }
    }
}
