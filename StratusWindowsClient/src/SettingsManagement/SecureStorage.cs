using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Credentials, on-boarding cookies and the controller and VPN certificates of the service, kept in its keychain.
    /// </summary>
    public class SecureStorage : ISecureStorage
    {
        private const string CredentialsKey = "credentials";
        private const string OnBoardingCookiePrefix = "onBoardingCookie:";
        private const string CaCertificatePrefix = "caCertificate:";
        private const string NextCaCertificatePrefix = "nextCaCertificate:";
        private const string VpnCertificatePrefix = "vpnCertificate:";

        private readonly Keychain _keychain;

        // The certificates are PEM/p12 text kept with the other secrets, not in the certificate store
        public SecureStorage(ICertificateManager certificateManager, Keychain keychain)
        {
            _keychain = keychain;
        }

        public virtual Credentials FetchCredentials()
        {
            var credentials = _keychain.Fetch(CredentialsKey);
            return credentials == null ? null : JsonConvert.DeserializeObject<Credentials>(credentials);
        }

        public virtual void StoreCredentials(Credentials credentials)
        {
            _keychain.Store(CredentialsKey, JsonConvert.SerializeObject(credentials));
        }

        public virtual void RemoveCredentials()
        {
            _keychain.Remove(CredentialsKey);
        }

        public void Wipe()
        {
            Log.Info("Wiping secure storage.");
            RemoveCredentials();
            foreach (var prefix in new[] { CredentialsKey, OnBoardingCookiePrefix, CaCertificatePrefix, NextCaCertificatePrefix, VpnCertificatePrefix })
            {
                _keychain.FindKeys(prefix).ForEach(_keychain.Remove);
            }
        }

        public string FetchOnBoardingCookie(string onBoardingKey)
        {
            return _keychain.Fetch(OnBoardingCookiePrefix + onBoardingKey);
        }

        public void StoreOnBoardingCookie(string onBoardingKey, string onBoardingCookie)
        {
            _keychain.Store(OnBoardingCookiePrefix + onBoardingKey, onBoardingCookie);
        }

        public string FetchCaCertificate(string host)
        {
            return _keychain.Fetch(CaCertificatePrefix + host);
        }

        public void StoreCaCertificate(string host, string certificate)
        {
            _keychain.Store(CaCertificatePrefix + host, certificate);
        }

        public string FetchNextCaCertificate(string host)
        {
            return _keychain.Fetch(NextCaCertificatePrefix + host);
        }

        public void StoreNextCaCertificate(string host, string certificate)
        {
            _keychain.Store(NextCaCertificatePrefix + host, certificate);
        }

        public string FetchVpnCertificate(string name)
        {
            return _keychain.Fetch(VpnCertificatePrefix + name);
        }

        public void StoreVpnCertificate(string name, string certificate)
        {
            _keychain.Store(VpnCertificatePrefix + name, certificate);
        }

        public void RemoveVpnCertificate(string name)
        {
            _keychain.Remove(VpnCertificatePrefix + name);
        }

        /// <summary>
        /// The next CA certificate of the host is now its CA: the on-boarding cookies named after the old CA are renamed.
        /// </summary>
        public void MigrateNextCaCertificate(string host, string oldDistinguishedNamePrefix, string newDistinguishedNamePrefix)
        {
            foreach (var key in _keychain.FindKeys(OnBoardingCookiePrefix + oldDistinguishedNamePrefix))
            {
                var newKey = OnBoardingCookiePrefix + newDistinguishedNamePrefix + key.Substring((OnBoardingCookiePrefix + oldDistinguishedNamePrefix).Length);
                _keychain.Store(newKey, _keychain.Fetch(key));
                _keychain.Remove(key);
            }

            _keychain.Remove(NextCaCertificatePrefix + host);
            Log.Info($"Migrated on-boarding cookies of '{host}' to the next CA certificate.");
        }
    }
}
