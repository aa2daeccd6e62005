namespace Shared.Vpn
{
    /// <summary>
    ///     The device that connects the deployed Sites: the VPN driver, or the local proxy (ProxyVpnDevice).
    /// </summary>
    public interface IVpnDevice
    {
    }
}
