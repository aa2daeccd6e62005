namespace Shared.Client.DeviceClaims {
    /// <summary>
    /// Kind of client sending the device claims; the lower-case name is the "clientType" claim.
    /// </summary>
    public enum ClientType {
        Client,
        Headless,
        Sso,
        HeadlessPlap = Sso,
        Connector
    }
}
