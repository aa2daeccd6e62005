namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class RespondMfaContract {
        public string Id { get; set; }
        public string Pin { get; set; }
    }
}
