using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    [DataContract]
    public class ClientAppRemedyParams
    {
        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
