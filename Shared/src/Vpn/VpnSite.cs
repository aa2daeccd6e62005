using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    [DataContract]
    public class VpnSite
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "ip4")] public string Ip4 { get; set; }

        [DataMember(Name = "ip6")] public string Ip6 { get; set; }

        [DataMember(Name = "routes")] public List<string> Routes { get; set; } = new List<string>();

        [DataMember(Name = "excludedRoutes")] public List<string> ExcludedRoutes { get; set; } = new List<string>();

        [DataMember(Name = "entitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }

        [DataMember(Name = "gateways")] public List<VpnGateway> Gateways { get; set; } = new List<VpnGateway>();

        [DataMember(Name = "spa")] public SpaConfigWithMode SpaConfigWithMode { get; set; }
    }
}
