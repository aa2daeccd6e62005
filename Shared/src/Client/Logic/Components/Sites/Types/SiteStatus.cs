using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    ///     The state of one Site's tunnel as the VPN device reports it.
    /// </summary>
    [DataContract]
    public class SiteStatus
    {
        /// <summary>"up", "connected", "down" (VpnSiteStatus in lower case) or "disconnected".</summary>
        [DataMember(Name = "status")] public string Status { get; set; } = "disconnected";

        [DataMember(Name = "gatewayId")] public string GatewayId { get; set; }

        [DataMember(Name = "host")] public string Host { get; set; }

        [DataMember(Name = "ip")] public string Ip { get; set; }

        [DataMember(Name = "errorCode")] public int ErrorCode { get; set; }

        [DataMember(Name = "protocolVersion")] public int ProtocolVersion { get; set; }

        public bool IsConnected => Status == "up" || Status == "connected";
    }
}
