using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Authentication.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginCredentialsContractLogic : ContractLogicBase {
        private readonly LoginCredentialsContract _contract;

        public LoginCredentialsContractLogic(LoginCredentialsContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondPendingAction<CredentialsLoginAction>(actionCenter, action =>
                action.Submit(_contract.Username, _contract.Password, _contract.RememberMe, false, _contract.UseStoredCredentials));
        }
    }
}
