using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Shared.Vpn
{
    [DataContract]
    public class VpnDeployment
    {
        [DataMember(Name = "sites")] public List<VpnSite> Sites { get; set; } = new List<VpnSite>();

        [DataMember(Name = "dnsServers")] public List<string> DnsServers { get; set; } = new List<string>();

        [DataMember(Name = "searchDomains")] public List<string> SearchDomains { get; set; } = new List<string>();

        // Two deployments are the same when they deploy the same sites and DNS settings.
        public override bool Equals(object obj)
        {
            return obj is VpnDeployment other && JsonConvert.SerializeObject(other) == JsonConvert.SerializeObject(this);
        }

        public override int GetHashCode()
        {
            return JsonConvert.SerializeObject(this).GetHashCode();
        }
    }
}
