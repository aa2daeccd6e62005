using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Signs in with user name and password; keeps them to renew the claims token and answer OTP remedies.
    /// </summary>
    public class CredentialProvider : IdentityProvider
    {
        public CredentialProvider(ProviderNameObject provider) : base(provider)
        {
        }

        public Credentials Credentials { get; set; }

        public override bool RequireUiAction => Credentials == null;

        public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

        public override ILoginHandler CreateLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage,
            LoginData loginData)
        {
            return providerHandlerFactory.CreateCredentialsLoginHandler(this, actionCenter, controllerLoginApi,
                settingsManager as IConfiguratorManager, secureStorage, loginData);
        }

        public override Dictionary<string, object> CreateAuthenticationBody()
        {
            var body = base.CreateAuthenticationBody();
            body["username"] = Credentials?.Username;
            body["password"] = Credentials?.Password;
            return body;
        }
    }
}
