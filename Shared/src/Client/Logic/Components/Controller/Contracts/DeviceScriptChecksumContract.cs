using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class DeviceScriptChecksumContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Checksum})";
        }
    }
}
