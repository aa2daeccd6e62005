namespace Shared.Client.App.Connection.LiveApps.Empower.Types {
    /// <summary>
    /// The view the UI program shows.
    /// </summary>
    public enum ModelViewType {
        Login,
        Setup,
        Connecting,
        Connected,
        PartiallyConnected,
        NoneConnected,
        Disconnecting
    }
}
