using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    ///     Single Packet Authorization: the key name and key a gateway expects before it accepts a connection.
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "key")] public string Key { get; set; }
    }
}
