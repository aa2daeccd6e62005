using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn
{
    /// <summary>
    ///     The device that connects the deployed Sites: the VPN driver, or the local proxy (ProxyVpnDevice).
    /// </summary>
    public interface IVpnDevice
    {
        event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        void Deploy(string deploymentJson, string p12, string ca);
        void SendToServer(VpnDriverControlChannelMessageContract contract);
        void Logout(bool undeploy = true);
    }
}
