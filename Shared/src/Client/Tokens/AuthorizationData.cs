using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The controller's answer to an authorization: one entitlement token per site and what comes with them.
    /// </summary>
    [DataContract]
    public class AuthorizationData
    {
        [DataMember(Name = "entitlementTokens")]
        private List<string> _entitlementTokens = new List<string>();

        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; private set; }

        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; private set; } = new List<RingfenceRuleContract>();

        [DataMember(Name = "clientUpdateUrl")]
        public string ClientUpdateUrl { get; private set; }

        public List<EntitlementToken> Tokens { get; private set; } = new List<EntitlementToken>();

        public List<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements).ToList();

        [OnDeserialized]
        private void ParseTokens(StreamingContext context)
        {
            Tokens = (_entitlementTokens ?? new List<string>()).Select(EntitlementToken.Parse).ToList();
        }
    }
}
