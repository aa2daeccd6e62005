using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Holds the claims token and the authorization data (entitlement tokens) of the session.
    /// </summary>
    public interface ITokenProvider
    {
        event Action<ClaimsToken> OnClaimsTokenUpdated;
        event Action<AuthorizationData> OnEntitlementTokensUpdated;

        ClaimsToken ClaimsToken { get; set; }
        AuthorizationData AuthorizationData { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }

        EntitlementToken GetEntitlementToken(string siteName);
        void UpdateTokenId(string tokenId, int timeLeft);
        void CleanUp();
    }
}
