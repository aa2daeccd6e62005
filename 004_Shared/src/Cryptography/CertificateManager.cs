using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Cryptography
{
    /// <summary>
    /// Manages the certificates of a named store of the local machine.
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        private readonly string _storeName;

        public CertificateManager(string storeName)
        {
            _storeName = storeName;
        }

        public void AddCertificate(X509Certificate2 certificate)
        {
            using (var store = OpenStore(OpenFlags.ReadWrite))
            {
                store.Add(certificate);
            }

            Log.Debug($"Added certificate '{certificate.Subject}' to store '{_storeName}'.");
        }

        /// <summary>
        /// The newest certificate with the simple subject name, null if there is none.
        /// </summary>
        public X509Certificate2 GetCertificate(string name)
        {
            using (var store = OpenStore(OpenFlags.ReadOnly))
            {
                return FindByName(store, name).OrderByDescending(certificate => certificate.NotBefore).FirstOrDefault();
            }
        }

        public void RemoveCertificate(string name)
        {
            using (var store = OpenStore(OpenFlags.ReadWrite))
            {
                foreach (var certificate in FindByName(store, name))
                {
                    store.Remove(certificate);
                    Log.Debug($"Removed certificate '{certificate.Subject}' from store '{_storeName}'.");
                }
            }
        }

        private X509Store OpenStore(OpenFlags flags)
        {
            var store = new X509Store(_storeName, StoreLocation.LocalMachine);
            store.Open(flags);
            return store;
        }

        private static X509Certificate2[] FindByName(X509Store store, string name)
        {
            return store.Certificates.Cast<X509Certificate2>()
                .Where(certificate => certificate.GetNameInfo(X509NameType.SimpleName, false) == name)
                .ToArray();
        }
    }
}
