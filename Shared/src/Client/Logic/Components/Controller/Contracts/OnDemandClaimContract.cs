using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device claim the controller asks for: the command that computes it and its parameters.
    /// </summary>
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "claimName")]
        public string ClaimName { get; set; }

        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }
}
