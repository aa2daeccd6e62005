using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    [DataContract]
    public class SpaConfigWithMode : SpaConfig
    {
        /// <summary>"TCP" (SPA packet in front of the TLS handshake) or "UDP-TCP" (SPA datagram before connecting).</summary>
        [DataMember(Name = "mode")] public string Mode { get; set; }
    }
}
