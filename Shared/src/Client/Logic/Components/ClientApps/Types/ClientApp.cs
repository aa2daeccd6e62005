using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// An app shortcut of a site, as the gateway announced it.
    /// </summary>
    [DataContract]
    public class ClientApp
    {
        public ClientApp(string id, string displayName, string siteName, string siteShortName, ClientAppData data,
            List<ClientAppRemedy> remedies, bool blocked)
        {
            Id = id;
            DisplayName = displayName;
            SiteName = siteName;
            SiteShortName = siteShortName;
            Data = data;
            Remedies = remedies;
            Blocked = blocked;
        }

        [DataMember(Name = "id")]
        public string Id { get; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; }

        [DataMember(Name = "siteName")]
        public string SiteName { get; }

        [DataMember(Name = "siteShortName")]
        public string SiteShortName { get; }

        [DataMember(Name = "blocked")]
        public bool Blocked { get; }

        public ClientAppData Data { get; }

        public List<ClientAppRemedy> Remedies { get; }

        public bool IsBlocked()
        {
            return Blocked;
        }
    }
}
