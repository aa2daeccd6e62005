using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Signs in with a certificate of the Local Computer store, presented as TLS client certificate.
    /// </summary>
    public class CertificateIdentityProvider : IdentityProvider
    {
        public CertificateIdentityProvider(ProviderNameObject provider) : base(provider)
        {
        }

        public X509Certificate2 Certificate { get; set; }

        public override bool RequireUiAction => Certificate == null;

        public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;

        public override ILoginHandler CreateLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage,
            LoginData loginData)
        {
            return providerHandlerFactory.CreateCertificateLoginHandler(this, actionCenter, controllerLoginApi,
                settingsManager as IConfiguratorManager, loginData);
        }
    }
}
