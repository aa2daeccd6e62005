using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The apps a gateway announced for its site.
    /// </summary>
    public class ClientApps
    {
        public ClientApps(List<ClientApp> apps)
        {
            Apps = apps;
        }

        public List<ClientApp> Apps { get; }
    }
}
