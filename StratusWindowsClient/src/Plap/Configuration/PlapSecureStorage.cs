/*
 * Secure storage variant for PLAP that keeps credentials in a field instead of passing them to the
 * base storage.
 */
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Plap.Configuration
{
    public class PlapSecureStorage : SecureStorage
    {
        /// <summary>
        /// An empty user and password pair that stands for "nothing stored".
        /// </summary>
        private static readonly Credentials NullCredentials = new Credentials("", "");
        private Credentials _credentials = NullCredentials;

        public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain)
        {
        }

        public override Credentials FetchCredentials()
        {
            // Credentials are handed out once: a fetch resets the field, so a second fetch with no
            // store in between returns the empty pair.
            var credentials = _credentials;
            _credentials = NullCredentials;
            return credentials;
        }

        public override void StoreCredentials(Credentials credentials)
        {
            _credentials = credentials;
        }

        public override void RemoveCredentials()
        {
            _credentials = NullCredentials;
        }
    }
}
