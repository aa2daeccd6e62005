using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Signs in with the credentials of the login action, the stored ones or the service configuration's.
    /// </summary>
    public class CredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly CredentialProvider _provider;
        private readonly IConfiguratorManager _configuratorManager;
        private readonly ISecureStorage _secureStorage;

        public CredentialsLoginHandler(CredentialProvider provider, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            IConfiguratorManager configuratorManager, ISecureStorage secureStorage, LoginData loginData)
            : base(actionCenter, controllerLoginApi, loginData, new CredentialsLoginAction())
        {
            _provider = provider;
            _configuratorManager = configuratorManager;
            _secureStorage = secureStorage;
        }

        public override void Start(ErrorMessage logoutErrorMessage, bool autoLogin)
        {
            base.Start(logoutErrorMessage, autoLogin);
            if (autoLogin && !string.IsNullOrEmpty(_secureStorage.FetchCredentials()?.Username))
            {
                Log.Info("Signing in with the stored credentials.");
                Action.Submit(null, null, true, false, true);
            }
        }

        protected override void Connect()
        {
            if (Action.ConfigRenewed && _configuratorManager != null)
            {
                Action.ServiceResponse(_configuratorManager);
            }

            var credentials = Action.UseStoredCredentials
                ? _secureStorage.FetchCredentials()
                : new Credentials(Action.Username, Action.Password);
            if (string.IsNullOrEmpty(credentials?.Username))
            {
                throw new ErrorMessageException(DisplayMessages.InvalidPassword);
            }

            _provider.Credentials = credentials;
            ControllerLoginApi.Login(LoginData, new AuthenticationDisplayMessages(_provider.AuthenticationFailureMessage));

            if (Action.RememberMe && !Action.UseStoredCredentials)
            {
                _secureStorage.StoreCredentials(credentials);
            }
        }
    }
}
