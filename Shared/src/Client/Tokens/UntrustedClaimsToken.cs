using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The claims the device reports about itself; nobody signs them.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public Dictionary<string, object> Plain { get; } = new Dictionary<string, object>();

        public void AddClaims(ComparableDictionary systemClaims)
        {
            foreach (var claim in systemClaims)
            {
                Plain[claim.Key] = claim.Value;
            }
        }

        public void AddClaim(string key, object value)
        {
            Plain[key] = value;
        }
    }
}
