using Shared.Cryptography.Interface.Certificate;

namespace Shared.Cryptography
{
    /// <summary>
    /// The product's certificate store; nothing calls into it, the secure storage keeps its certificates as text.
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        public CertificateManager(string storeName)
        {
        }
    }
}
