using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings
    {
        public DnsSettings(List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = dnsServers ?? new List<string>();
            DnsSearchDomains = dnsSearchDomains ?? new List<string>();
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }

        public List<string> DnsServers { get; }

        public List<string> DnsSearchDomains { get; }

        public bool BlockLocalDnsRequests { get; }

        public override bool Equals(object obj)
        {
            return obj is DnsSettings other && BlockLocalDnsRequests == other.BlockLocalDnsRequests &&
                   (DnsServers ?? new List<string>()).SequenceEqual(other.DnsServers ?? new List<string>()) &&
                   (DnsSearchDomains ?? new List<string>()).SequenceEqual(other.DnsSearchDomains ?? new List<string>());
        }

        public override int GetHashCode()
        {
            return (DnsServers?.Count ?? 0) ^ (DnsSearchDomains?.Count ?? 0) << 8 ^ BlockLocalDnsRequests.GetHashCode();
        }
    }
}
