using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class PasswordAuthenticationContract : RemedyContract
    {
        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
