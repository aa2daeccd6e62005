namespace Shared.Client.Logic.Components.ClientApps {
    using Shared.Client.Logic.Components.ClientApps.Types;

    /// <summary>
    /// The apps one gateway announced last; set from the control channel, read by the client app logic.
    /// </summary>
    public class ClientAppSource {
        public ClientApps ClientApps { get; set; }
    }
}
