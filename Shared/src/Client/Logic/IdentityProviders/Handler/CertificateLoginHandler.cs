using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Offers the certificates (with private key) of the Local Computer store and signs in with the selected one.
    /// </summary>
    public class CertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateIdentityProvider _provider;
        private readonly IConfiguratorManager _configuratorManager;

        public CertificateLoginHandler(CertificateIdentityProvider provider, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            IConfiguratorManager configuratorManager, LoginData loginData)
            : base(actionCenter, controllerLoginApi, loginData, new CertificateLoginAction())
        {
            _provider = provider;
            _configuratorManager = configuratorManager;
            Action.Certificates = ReadStore(store => store.Certificates.OfType<X509Certificate2>().Where(certificate => certificate.HasPrivateKey)
                .Select(certificate => new SecureCertificate(certificate.Thumbprint, certificate.GetNameInfo(X509NameType.SimpleName, false)))
                .ToList());
        }

        protected override void Connect()
        {
            if (Action.ConfigRenewed && _configuratorManager != null)
            {
                Action.ServiceResponse(_configuratorManager);
            }

            var thumbprint = Action.SelectedCertificate?.Id;
            _provider.Certificate = ReadStore(store => store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint ?? "", false)
                .OfType<X509Certificate2>().FirstOrDefault());
            if (_provider.Certificate == null)
            {
                throw new ErrorMessageException(DisplayMessages.CertificateFailed);
            }

            ControllerLoginApi.Login(LoginData, new AuthenticationDisplayMessages(_provider.AuthenticationFailureMessage));
        }

        private static T ReadStore<T>(System.Func<X509Store, T> read)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return read(store);
            }
        }
    }
}
