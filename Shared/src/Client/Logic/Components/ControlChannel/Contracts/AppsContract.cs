using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /**
     * Apps of a gateway's 'app-update' notification, by app id.
     **/
    public class AppsContract
    {
        public Dictionary<string, AppContract> Apps { get; set; }
    }
}
