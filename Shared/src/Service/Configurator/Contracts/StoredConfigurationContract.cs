using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StoredConfigurationContract
    {
        [DataMember(Name = "configs")]
        public List<StoredConfig> Configs { get; set; } = new List<StoredConfig>();
    }
}
