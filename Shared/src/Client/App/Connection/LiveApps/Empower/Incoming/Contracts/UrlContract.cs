namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    public class UrlContract {
        public string Url { get; set; }
    }
}
