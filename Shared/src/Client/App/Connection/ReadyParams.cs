namespace Shared.Client.App.Connection {
    /// <summary>
    /// What the UI program tells the service when it is ready.
    /// </summary>
    public class ReadyParams {
        public bool AutoLogin { get; set; }
    }
}
