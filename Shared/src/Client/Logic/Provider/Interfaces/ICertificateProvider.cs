using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Keeps the CA certificate of the controller and the VPN certificate of the user.
    /// </summary>
    public interface ICertificateProvider
    {
        string CaCertificate { get; set; }
        string VpnCertificate { get; }
        CertificationForceUpdate CertificationForceUpdate { get; set; }

        string RetrieveCaCertificate(ControllerUrl controllerUrl, ControllerCoreApi coreApi, ISecureStorage secureStorage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ControllerCoreApi coreApi, ClaimsToken claimsToken);
        bool RetrieveVpnCertificate(ControllerCoreApi coreApi, ClaimsToken claimsToken, ISecureStorage secureStorage, string certificateStorageName);
        void RemoveClientCertificate(ControllerUrl controllerUrl);
        void CleanLoginTokens();
    }
}
