namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class SetAutoSamlContract {
        public bool AutoSaml { get; set; }
    }
}
