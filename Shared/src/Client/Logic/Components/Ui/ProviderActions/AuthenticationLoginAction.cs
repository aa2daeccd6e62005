namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>
    /// Adds the remember and stored-credential flags shared by login actions.
    /// </summary>
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
    }
}
