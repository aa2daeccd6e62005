namespace Shared.Client.Logic.Components.Ui.Saml.Types {
    public class LoginSamlContract {
    }
}
