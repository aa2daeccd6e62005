namespace Shared.Client.Logic.Components.Ui {
    /// <summary>
    /// Connection status of the client. The PLAP service names the connected values ConnectedAll, ConnectedPartial and
    /// ConnectedNone, the rest of the client Connected, PartiallyConnected and NoneConnected: one value, two names.
    /// ToString of such a value is runtime-defined; with this order Mono prints the ConnectedAll/Partial/None names.
    /// </summary>
    public enum ConnectionStatus {
        Idle,
        Connecting,
        ConnectedAll,
        ConnectedPartial,
        NoneConnected,
        Disconnecting,
        Disconnected,
        Connected = ConnectedAll,
        PartiallyConnected = ConnectedPartial,
        ConnectedNone = NoneConnected
    }
}
