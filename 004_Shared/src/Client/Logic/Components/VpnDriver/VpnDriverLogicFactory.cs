using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _driverCommunicationFactory;
        private readonly ICertificateProvider _certificateProvider;

        // Needs the PipeClientFactory of the `evsatixdriver` pipe and the certificate provider (VPN certificate and CA).
        public VpnDriverLogicFactory(ITextMessageCommunicationFactory driverCommunicationFactory, ICertificateProvider certificateProvider)
        {
            _driverCommunicationFactory = driverCommunicationFactory;
            _certificateProvider = certificateProvider;
        }

        public VpnDriverLogic Create(SiteStatusProvider siteStatusProvider)
        {
            return new VpnDriverLogic(_driverCommunicationFactory, _certificateProvider, siteStatusProvider);
        }
    }
}
