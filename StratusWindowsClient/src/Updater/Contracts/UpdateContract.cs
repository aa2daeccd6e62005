using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Updater.Contracts
{
    [DataContract]
    public class UpdateContract
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }
    }
}
