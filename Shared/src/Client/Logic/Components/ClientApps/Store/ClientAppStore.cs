namespace Shared.Client.Logic.Components.ClientApps.Store {
    using Shared.Client.Logic.Components.ClientApps.Types;
    using System.Collections.Generic;

    /// <summary>
    /// The app shortcuts of all sites by id.
    /// </summary>
    public class ClientAppStore {
        private readonly Dictionary<string, ClientApp> _apps = new Dictionary<string, ClientApp>();

        public bool StoredAppExists(string id) {
            lock (_apps) {
                return _apps.ContainsKey(id);
            }
        }

        public ClientApp GetStoredApp(string id) {
            lock (_apps) {
                return _apps.TryGetValue(id, out var app) ? app : null;
            }
        }

        public void Store(List<ClientApp> apps) {
            lock (_apps) {
                _apps.Clear();
                apps.ForEach(app => _apps[app.Id] = app);
            }
        }
    }
}
