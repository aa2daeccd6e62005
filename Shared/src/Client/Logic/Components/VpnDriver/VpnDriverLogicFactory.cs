using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _driverCommunicationFactory;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IVpnDevice _vpnDevice;

        // Needs the PipeClientFactory of the `evsatixdriver` pipe (or the ProxyVpnDevice, which then stands in for the driver), the certificate provider (VPN certificate and CA) and the ControllerApi (DNS settings).
        public VpnDriverLogicFactory(ITextMessageCommunicationFactory driverCommunicationFactory, ICertificateProvider certificateProvider,
            ControllerApi controllerApi, IVpnDevice vpnDevice)
        {
            _vpnDevice = vpnDevice;
            _driverCommunicationFactory = driverCommunicationFactory;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
        }

        public VpnDriverLogic Create(SiteStatusProvider siteStatusProvider)
        {
            return new VpnDriverLogic(_driverCommunicationFactory, _certificateProvider, _controllerApi, siteStatusProvider, _vpnDevice);
        }
    }
}
