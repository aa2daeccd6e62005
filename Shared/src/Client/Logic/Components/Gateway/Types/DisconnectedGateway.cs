using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public class DisconnectedGateway
    {
        /// <summary>
        /// The DataMember names are the serialized keys, so renaming them changes the wire format
        /// every reader of this contract expects.
        /// </summary>
        [DataMember(Name = "id")] public readonly string ConfigId;

        [DataMember(Name = "site-id")] public readonly string SiteId;

        [DataMember(Name = "gw-id")] public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // Only one config for disconnected gateways as they are treated singularly in the server.
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
