using System;
using System.IO;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// The SSO service must not stop for an installation while users sign in: the downloaded installer is noted in
    /// the reboot file and installed when the service starts next (InstallOnReboot).
    /// </summary>
    public class WindowsPlapVersionUpdateLogic : WindowsHeadlessVersionUpdateLogic
    {
        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = new ErrorMessage(UpdateNotStarted);
            var rebootFile = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery);
            if (string.IsNullOrEmpty(rebootFile) || InstallerPath == null)
            {
                Log.Warn("No reboot file location or no downloaded update, update not scheduled.");
                return false;
            }

            try
            {
                File.WriteAllText(rebootFile, InstallerPath);
                Log.Info($"Update '{InstallerPath}' will be installed when the service starts next.");
                errorMessage = null;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Error($"Could not write reboot file '{rebootFile}': '{e.Message}'");
                return false;
            }
        }
    }
}
