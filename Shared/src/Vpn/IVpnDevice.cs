using Shared.Proxy;

namespace Shared.Vpn
{
    /// <summary>
    ///     The device that connects the deployed Sites: the VPN driver, or the local proxy (ProxyVpnDevice).
    /// </summary>
    public interface IVpnDevice
    {
        event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        void Deploy(string deploymentJson, string p12, string ca);

        void Logout(bool undeploy = true);
    }
}
