using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Saml.Types;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    /// <summary>
    /// Starts the sign-in with the identity provider's browser login, the login action that takes no input.
    /// </summary>
    public class LoginSamlContractLogic : ContractLogicBase {
        public LoginSamlContractLogic(LoginSamlContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            var action = actionCenter.GetPendingConsumerActions()
                .FirstOrDefault(pending => pending is ILoginAction && !(pending is IAuthenticationsAction) && !(pending is OnBoardingOtpAction)) as Action;
            if (action == null) return Failed("No pending SAML login");

            action.Submit();
            return Done();
        }
    }
}
