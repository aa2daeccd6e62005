using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts shown to the user.
    /// </summary>
    [DataContract]
    public class AppShortcutStore
    {
        [DataMember(Name = "apps")]
        public List<ClientApp> Apps { get; } = new List<ClientApp>();

        public void Clear()
        {
            Apps.Clear();
        }
    }
}
