using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Keeps the controller's CA certificate per host and the user's VPN certificate in the secure storage.
    /// </summary>
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _secureStorage;
        private string _host;
        private string _caCertificate;
        private string _vpnCertificateStorageName;

        // Needs AppConfiguration.SecureStorage: the accepted and the next CA certificates are stored per controller host.
        public CertificateProvider(ISecureStorage secureStorage)
        {
            _secureStorage = secureStorage;
        }

        public CertificationForceUpdate CertificationForceUpdate { get; set; } = CertificationForceUpdate.NoUpdate;

        public string VpnCertificate { get; private set; }

        /// <summary>
        /// The CA certificate the controller's server certificate must chain to; setting it accepts and stores it.
        /// </summary>
        public string CaCertificate
        {
            get => _caCertificate;
            set
            {
                _caCertificate = value;
                if (_host != null && value != null)
                {
                    _secureStorage.StoreCaCertificate(_host, value);
                }
            }
        }

        /// <summary>
        /// Uses the stored CA certificate of the host and returns null; else returns the one the controller offers.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ControllerCoreApi coreApi, ISecureStorage secureStorage)
        {
            _host = controllerUrl.Url.Host;
            _caCertificate = secureStorage.FetchCaCertificate(_host);
            if (_caCertificate != null)
            {
                return null;
            }

            Log.Info($"No CA certificate stored for '{_host}'. Using the one the controller offers.");
            _caCertificate = coreApi.GetCaCertificate(controllerUrl);
            return _caCertificate;
        }

        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ControllerCoreApi coreApi, ClaimsToken claimsToken)
        {
            var nextCaCertificate = coreApi.GetNextCaCertificate(claimsToken);
            if (string.IsNullOrEmpty(nextCaCertificate) || nextCaCertificate == _caCertificate)
            {
                Log.Debug("The controller has no next CA certificate.");
                return;
            }

            Log.Info($"Storing the next CA certificate of '{controllerUrl.Url.Host}'.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }

        /// <summary>
        /// Uses the stored VPN certificate unless an update is forced; otherwise the controller issues a new one.
        /// </summary>
        public bool RetrieveVpnCertificate(ControllerCoreApi coreApi, ClaimsToken claimsToken, ISecureStorage secureStorage, string certificateStorageName)
        {
            VpnCertificate = CertificationForceUpdate == CertificationForceUpdate.VpnCert ? null : secureStorage.FetchVpnCertificate(certificateStorageName);
            if (string.IsNullOrEmpty(VpnCertificate))
            {
                Log.Info($"Requesting a VPN certificate for '{certificateStorageName}'.");
                VpnCertificate = coreApi.GetVpnCertificate(claimsToken);
                secureStorage.StoreVpnCertificate(certificateStorageName, VpnCertificate);
            }

            _vpnCertificateStorageName = certificateStorageName;
            if (CertificationForceUpdate == CertificationForceUpdate.VpnCert)
            {
                CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }

            return !string.IsNullOrEmpty(VpnCertificate);
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (_vpnCertificateStorageName == null)
            {
                return;
            }

            Log.Info($"Removing the VPN certificate '{_vpnCertificateStorageName}' of '{controllerUrl}'.");
            _secureStorage.RemoveVpnCertificate(_vpnCertificateStorageName);
            _vpnCertificateStorageName = null;
            VpnCertificate = null;
        }

        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }
    }
}
