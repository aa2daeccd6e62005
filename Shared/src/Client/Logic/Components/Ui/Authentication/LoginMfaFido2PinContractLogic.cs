using Shared.Client.Logic.Components.Ui.Authentication.Types;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginMfaFido2PinContractLogic : LoginMfaCodeContractLogic {
        public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract) {
        }
    }
}
