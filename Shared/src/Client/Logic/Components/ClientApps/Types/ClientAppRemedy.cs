using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A remedy the gateway asks for before an app may be opened; its type is one of <see cref="Remedies.RemedyType"/>.
    /// </summary>
    [DataContract]
    public class ClientAppRemedy
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "active")]
        public bool Active { get; set; }

        [DataMember(Name = "params")]
        public ClientAppRemedyParams Params { get; set; }
    }
}
