namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class SetProfileContract {
        public string Profile { get; set; }
    }
}
