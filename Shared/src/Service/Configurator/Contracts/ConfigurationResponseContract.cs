using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationResponseContract
    {
        [DataMember(Name = "results")]
        public List<ConfigurationResult> Results { get; set; } = new List<ConfigurationResult>();
    }
}
