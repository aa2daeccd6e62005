using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces
{
    /// <summary>
    /// The steps Program runs for the verb's application, in this order.
    /// </summary>
    public interface IWindowsApplication
    {
        void SetupLog(LogLevel parsedLogLevel);
        bool UpgradeRequired();
        void PreMigration();
        void PostMigration();
        WindowsLogicConfiguration CreateConfiguration();
        bool CheckUpdateAvailable(IVersionUpdateLogic versionUpdateLogic);
        void Start(WindowsLogicConfiguration windowsConfig);
    }
}
