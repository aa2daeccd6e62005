using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        public ISettingsManager SettingsManager { get; }
        public ISecureStorage SecureStorage { get; }
        public ISystemInformationProvider SystemInformationProvider { get; set; }
        public IOnDemandClaimProvider DemandClaimProvider { get; set; }
        public DeviceScriptHandler DeviceScriptHandler { get; set; }
        public IPlatformTools PlatformTools { get; set; } = new DefaultPlatformTools();

        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }
    }
}
