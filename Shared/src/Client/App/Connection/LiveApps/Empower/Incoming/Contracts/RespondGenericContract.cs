namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class RespondGenericContract {
        public string Id { get; set; }
    }
}
