using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StatusContract
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "errors")]
        public List<string> Errors { get; set; }
    }
}
