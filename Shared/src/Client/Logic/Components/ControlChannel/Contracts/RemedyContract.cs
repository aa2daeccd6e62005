using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class RemedyContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
