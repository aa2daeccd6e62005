namespace Shared.Client.Tokens
{
    /// <summary>
    /// The claims token the controller signed for the user; the raw string is forwarded to the gateways.
    /// </summary>
    public class ClaimsToken
    {
        public ClaimsToken(string token)
        {
            Token = token;
            Info = TokenParser.ReadPayload<ClaimsTokenInfo>(token);
        }

        public string Token { get; }

        public ClaimsTokenInfo Info { get; }
    }
}
