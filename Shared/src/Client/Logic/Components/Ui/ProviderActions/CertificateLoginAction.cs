using System.Collections.Generic;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class CertificateLoginAction : AuthenticationLoginAction {
        public List<SecureCertificate> Certificates { get; set; }

        public SecureCertificate SelectedCertificate { get; set; }

        public void SetCertificateThumbprint(string certificateThumbprint) {
            // Matches Id against the thumbprint. The result is null when Certificates is null or
            // nothing matches.
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager) {
            // Selects by the configured preferred name and submits even without a match, leaving
            // SelectedCertificate null.
            SelectedCertificate = Certificates?.Find(cert => cert.Name == configurationManager.PreferredAuthenticationCertificateName);
            Submit();
        }
    }
}
