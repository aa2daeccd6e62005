using System.Collections.Generic;
using System.Runtime.Serialization;

using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class AppContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "uri")]
        public string Uri { get; set; }

        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }

        [DataMember(Name = "remedies")]
        public List<ClientAppRemedy> Remedies { get; set; }
    }
}
