using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class OpenControlChannelContract
    {
        [DataMember(Name = "siteId")]
        public string SiteId { get; set; }

        [DataMember(Name = "gatewayName")]
        public string GatewayName { get; set; }

        [DataMember(Name = "controlChannelUrl")]
        public string ControlChannelUrl { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
