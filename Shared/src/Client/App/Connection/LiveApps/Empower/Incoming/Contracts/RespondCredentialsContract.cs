namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class RespondCredentialsContract {
        public string Id { get; set; }
        public string Password { get; set; }
    }
}
