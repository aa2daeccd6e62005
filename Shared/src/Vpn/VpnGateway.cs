using System;
using System.Runtime.Serialization;

namespace Shared.Vpn
{
    [DataContract]
    public class VpnGateway
    {
        [DataMember(Name = "id")] public string Id { get; set; }

        [DataMember(Name = "hostname")] public string Hostname { get; set; }

        [DataMember(Name = "port")] public int Port { get; set; }

        [DataMember(Name = "protocol")] public string Protocol { get; set; }

        [DataMember(Name = "weight")] public int Weight { get; set; }

        // Run-time state of the tunnel to this gateway, not part of the deployment.
        public DateTime DeadAt { get; set; }
        public uint AppsTotal { get; set; }
        public uint AppsUnhealthy { get; set; }
        public DateTime AppsHealthTime { get; set; }
    }
}
