using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts {
    /// <summary>
    /// The client state pushed to the UI with the "state" notification.
    /// </summary>
    [DataContract]
    public class StateContract {
        [DataMember(Name = "view")]
        public string View { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "actions")]
        public List<ActionContract> Actions { get; set; }

        [DataMember(Name = "sites")]
        public List<Site> Sites { get; set; }

        [DataMember(Name = "appShortcuts")]
        public AppShortcutStore AppShortcuts { get; set; }

        [DataMember(Name = "session")]
        public SessionDetailsContract Session { get; set; }

        [DataMember(Name = "autoStart")]
        public bool AutoStart { get; set; }

        [DataMember(Name = "autoSaml")]
        public bool AutoSaml { get; set; }
    }
}
