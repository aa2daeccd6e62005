using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    [DataContract]
    public class Entitlement
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }
    }
}
