namespace Shared.Client.Logic.Components.Ui.Authentication.Types {
    public class LoginCredentialsContract {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
    }
}
