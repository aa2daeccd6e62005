namespace Shared.Client.Logic.Components.Ui.Authentication.Types {
    public class LoginMfaCodeContract {
        public string Pin { get; set; }
    }
}
