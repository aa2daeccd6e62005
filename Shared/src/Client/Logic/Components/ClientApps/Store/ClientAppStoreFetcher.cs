namespace Shared.Client.Logic.Components.ClientApps.Store {
    using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
    using Shared.Client.Logic.Components.ClientApps.Types;

    /// <summary>
    /// Fetches the latest state of one app from the store, as app updates replace it.
    /// </summary>
    public class ClientAppStoreFetcher {
        private readonly string _id;
        private readonly ClientAppStore _clientAppStore;

        public ClientAppStoreFetcher(string id, ClientAppStore clientAppStore) {
            _id = id;
            _clientAppStore = clientAppStore;
        }

        public ClientApp GetClientApp() {
            return _clientAppStore.GetStoredApp(_id) ?? throw new MissingIdException($"Client app with ID '{_id}' is no longer available");
        }
    }
}
