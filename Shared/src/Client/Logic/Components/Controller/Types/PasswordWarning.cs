using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Types
{
    [DataContract]
    public class PasswordWarning
    {
        [DataMember(Name = "message")]
        public string Message { get; private set; }

        [DataMember(Name = "expires")]
        public string Expires { get; private set; }
    }
}
