namespace Shared.Client.Logic.Components.Ui {
    /// <summary>
    /// Connection status of the client; PLAP and the rest of the client use two names for the connected values.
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
