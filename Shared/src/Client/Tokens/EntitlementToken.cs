using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The entitlement token the controller signed for one site; the raw string is forwarded to its gateways.
    /// </summary>
    [DataContract]
    public class EntitlementToken
    {
        public static EntitlementToken Parse(string raw)
        {
            var token = TokenParser.ReadPayload<EntitlementToken>(raw);
            token.Raw = raw;
            return token;
        }

        public string Raw { get; private set; }

        [DataMember(Name = "siteInfo")]
        public SiteInfo SiteInfo { get; private set; }

        [DataMember(Name = "siteEntitlements")]
        public SiteEntitlements SiteEntitlements { get; private set; }
    }
}
