using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    [DataContract]
    public class SiteInfoGateway
    {
        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "controlChannelUrl")]
        public string ControlChannelUrl { get; private set; }
    }
}
