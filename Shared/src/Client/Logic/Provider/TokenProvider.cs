using System;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the tokens of the session; a new token is valid and is announced to the listeners.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;

        public event Action<ClaimsToken> OnClaimsTokenUpdated;
        public event Action<AuthorizationData> OnEntitlementTokensUpdated;

        public TokenValidity ClaimsTokenValidity { get; set; } = TokenValidity.Expired;
        public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Expired;

        public ClaimsToken ClaimsToken
        {
            get => _claimsToken;
            set
            {
                _claimsToken = value;
                ClaimsTokenValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get => _authorizationData;
            set
            {
                _authorizationData = value;
                EntitlementTokensValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        public EntitlementToken GetEntitlementToken(string siteName)
        {
            return _authorizationData?.Tokens.Find(token => token.SiteInfo?.Name == siteName);
        }

        /// <summary>
        /// A gateway announced the end of the claims token: with time left it is out of date, otherwise expired.
        /// </summary>
        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            if (_claimsToken == null || _claimsToken.Info.TokenId != tokenId)
            {
                Log.Debug($"Token [{tokenId}] is not the current claims token.");
                return;
            }

            ClaimsTokenValidity = timeLeft > 0 ? TokenValidity.OutOfDate : TokenValidity.Expired;
            Log.Info($"Claims token [{tokenId}] is {ClaimsTokenValidity} ({timeLeft} seconds left).");
        }

        public void CleanUp()
        {
            ClaimsToken = null;
            AuthorizationData = null;
        }
    }
}
