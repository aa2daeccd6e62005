using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    [DataContract]
    public class SiteEntitlements
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "entitlements")]
        public List<Entitlement> Entitlements { get; private set; } = new List<Entitlement>();
    }
}
