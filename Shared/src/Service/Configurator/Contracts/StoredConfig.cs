using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StoredConfig
    {
        [DataMember(Name = "response")]
        public string Response { get; set; }
    }
}
