using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationResult
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; }
    }
}
