using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    [DataContract]
    public class SiteInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "shortName")]
        public string ShortName { get; private set; }

        [DataMember(Name = "description")]
        public string Description { get; private set; }

        [DataMember(Name = "apiVersion")]
        public int ApiVersion { get; private set; }

        // The client's address in the Site and the networks behind it, for the proxy client's deployment
        [DataMember(Name = "ip4")]
        public string Ip4 { get; private set; }

        [DataMember(Name = "routes")]
        public List<string> Routes { get; private set; }

        [DataMember(Name = "gateways")]
        public List<SiteInfoGateway> Gateways { get; private set; } = new List<SiteInfoGateway>();
    }
}
