using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App
{
    public class AppSettings
    {
        public Setup Setup { get; }
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public ClientType ClientType { get; set; }

        public AppSettings(Setup setup)
        {
            Setup = setup;
        }
    }
}
