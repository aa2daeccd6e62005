using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class GenericContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }
}
