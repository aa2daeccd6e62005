using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    [DataContract]
    public class ClaimsTokenInfo
    {
        [DataMember(Name = "tokenId")]
        public string TokenId { get; private set; }

        [DataMember(Name = "username")]
        public string Username { get; private set; }

        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName { get; private set; }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, Username: {Username}, DistinguishedName: {DistinguishedName}";
        }
    }
}
