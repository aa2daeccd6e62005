namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class SetDisplayNameContract {
        public string Name { get; set; }
    }
}
