using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Keeps certificates in the product's certificate store; a certificate is named by its simple subject name.
    /// </summary>
    public interface ICertificateManager
    {
        void AddCertificate(X509Certificate2 certificate);

        X509Certificate2 GetCertificate(string name);

        void RemoveCertificate(string name);
    }
}
