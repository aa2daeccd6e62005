using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogicFactory
    {
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);
    }
}
