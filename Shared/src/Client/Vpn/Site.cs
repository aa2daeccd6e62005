using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Shared.Client.Vpn
{
    [DataContract]
    public class Site
    {
        public Site(string name, bool connected)
        {
            Name = name;
            Connected = connected;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "shortName")]
        public string ShortName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "entitlementCount")]
        public int EntitlementCount { get; set; }

        [DataMember(Name = "connected")]
        public bool Connected { get; private set; }

        public static bool AreSitesEqual(List<Site> sites, List<Site> currentSites)
        {
            return sites.Count == currentSites.Count && sites.Zip(currentSites, IsEqual).All(equal => equal);
        }

        private static bool IsEqual(Site site, Site other)
        {
            return site.Name == other.Name && site.ShortName == other.ShortName &&
                   site.Description == other.Description && site.EntitlementCount == other.EntitlementCount &&
                   site.Connected == other.Connected;
        }
    }
}
