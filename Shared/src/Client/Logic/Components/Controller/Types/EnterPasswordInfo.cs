using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The answer to an enter-password remedy: a password, a SAML token or certificate-signed data.
    /// </summary>
    [DataContract]
    public class EnterPasswordInfo
    {
        public EnterPasswordInfo(RemedyProperties remedyProperties, string password, string samlToken, SignedData signedData)
        {
            RemedyProperties = new EnterPasswordRemedyProperties(remedyProperties);
            Password = password;
            SamlToken = samlToken;
            SignedData = signedData;
        }

        [DataMember(Name = "remedyProperties")]
        public EnterPasswordRemedyProperties RemedyProperties { get; private set; }

        [DataMember(Name = "password")]
        public string Password { get; private set; }

        [DataMember(Name = "samlToken")]
        public string SamlToken { get; private set; }

        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; private set; }

        public override string ToString()
        {
            return $"ClaimSuffix: {RemedyProperties.ClaimSuffix}, ProviderId: {RemedyProperties.ProviderId}";
        }
    }
}
