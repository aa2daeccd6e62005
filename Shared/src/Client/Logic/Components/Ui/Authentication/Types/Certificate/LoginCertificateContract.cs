namespace Shared.Client.Logic.Components.Ui.Authentication.Types.Certificate {
    public class LoginCertificateContract {
        public string Thumbprint { get; set; }
    }
}
