using System;
using System.IO;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Installs the update that WindowsPlapVersionUpdateLogic noted in the reboot file.
    /// </summary>
    public static class InstallOnReboot
    {
        public static void Install()
        {
            var rebootFile = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery);
            try
            {
                var installerPath = File.ReadAllText(rebootFile).Trim();
                Log.Info($"Installing update '{installerPath}' noted before the reboot.");
                UpdateServiceClient.Update(installerPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Log.Error($"Could not read reboot file '{rebootFile}': '{e.Message}'");
            }
        }
    }
}
