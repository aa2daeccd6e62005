using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class CredentialsLoginAction : AuthenticationLoginAction {
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Every field is stored before SubmitWithLinks is called.
        /// </summary>
        public void Submit(string username, string password, bool rememberMe, bool gotoSetup = false, bool useStoredCredentials = false) {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            UseStoredCredentials = useStoredCredentials;

            SubmitWithLinks(gotoSetup);
        }

        /// <summary>
        /// A configured response always passes rememberMe true, gotoSetup false and
        /// useStoredCredentials false. The credentials must not be null.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager) {
            Credentials credentials = configurationManager.GetCredentials();
            Submit(credentials.Username, credentials.Password, true);
        }
    }
}
