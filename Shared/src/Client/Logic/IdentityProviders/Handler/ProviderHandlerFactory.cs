using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Creates the login handler of each identity provider type.
    /// </summary>
    public class ProviderHandlerFactory
    {
        public ILoginHandler CreateCredentialsLoginHandler(CredentialProvider provider, ActionCenter actionCenter,
            ControllerLoginApi controllerLoginApi, IConfiguratorManager configuratorManager, ISecureStorage secureStorage,
            LoginData loginData)
        {
            return new CredentialsLoginHandler(provider, actionCenter, controllerLoginApi, configuratorManager, secureStorage, loginData);
        }

        public ILoginHandler CreateCertificateLoginHandler(CertificateIdentityProvider provider, ActionCenter actionCenter,
            ControllerLoginApi controllerLoginApi, IConfiguratorManager configuratorManager, LoginData loginData)
        {
            return new CertificateLoginHandler(provider, actionCenter, controllerLoginApi, configuratorManager, loginData);
        }
    }
}
