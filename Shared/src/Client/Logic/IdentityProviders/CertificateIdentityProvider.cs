using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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
    /// Signs in with a certificate of the Local Computer store: the authentication carries data signed with its private key.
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

        /// <summary>
        /// Adds "signedData" (<see cref="CreateSignedData"/>).
        /// </summary>
        public override Dictionary<string, object> CreateAuthenticationBody()
        {
            var body = base.CreateAuthenticationBody();
            if (Certificate != null)
            {
                body["signedData"] = CreateSignedData();
            }

            return body;
        }

        /// <summary>
        /// The provider name and the current unix time, signed with the certificate (also the answer to enter-password remedies).
        /// </summary>
        public SignedData CreateSignedData()
        {
            var data = $"{Name}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using (var key = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key."))
            {
                return new SignedData
                {
                    Certificate = Convert.ToBase64String(Certificate.RawData),
                    Data = data,
                    Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                };
            }
        }
    }
}
