using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    ///     A JSON-RPC message of a Site's control channel, carried through the VPN device to the gateway.
    /// </summary>
    [DataContract]
    public class VpnDriverControlChannelMessageContract
    {
        [DataMember(Name = "siteId")] public string SiteId { get; set; }

        [DataMember(Name = "message")] public object Message { get; set; }
    }
}
