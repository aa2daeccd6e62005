using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    ///     The status of each Site, by Site name, as the VPN device reports it.
    /// </summary>
    [DataContract]
    public class Sites
    {
        [DataMember(Name = "statuses")] public Dictionary<string, SiteStatus> Statuses { get; private set; } = new Dictionary<string, SiteStatus>();
    }
}
