using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims {
    /// <summary>
    /// The operating system, sent as the "os" device claim.
    /// </summary>
    [DataContract]
    public class Os {
        public Os(string name, string version) {
            Name = name;
            Version = version;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "version")]
        public string Version { get; private set; }
    }
}
