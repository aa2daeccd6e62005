namespace Shared.Client.Logic.Components.Ui {
    public static class ConnectionStatusExtensions {
        /// <summary>
        /// Connecting, NoneConnected and PartiallyConnected also count as logged in. A status
        /// listed in neither method returns false from both.
        /// </summary>
        public static bool IsLoggedIn(this ConnectionStatus connectionStatus) =>
            connectionStatus == ConnectionStatus.Connected ||
            connectionStatus == ConnectionStatus.Connecting ||
            connectionStatus == ConnectionStatus.NoneConnected ||
            connectionStatus == ConnectionStatus.PartiallyConnected;
        
        public static bool IsDisconnected(this ConnectionStatus connectionStatus) =>
            connectionStatus == ConnectionStatus.Disconnected ||
            connectionStatus == ConnectionStatus.Disconnecting;
    }
}
