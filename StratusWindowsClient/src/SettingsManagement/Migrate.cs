using System.Linq;
using Microsoft.Win32;
using Shared.Debug;
using Windows.Shared.Resources;

namespace Stratus.WindowsClient.SettingsManagement
{
    public static class Migrate
    {
        private const string LegacySettingsKey = @"SOFTWARE\" + ApplicationConstants.RegKeyId + @"\" + ApplicationConstants.RegKeySettings;

        /// <summary>
        /// Moves the settings that earlier versions kept in the registry (HKLM\SOFTWARE\EvsaTix\Full) into the service keychain.
        /// </summary>
        public static void PreMigration(MigrateType type)
        {
            var keychain = new Keychain(ServiceConstants.ServiceKeychainTargetPrefix);
            using (var legacyKey = Registry.LocalMachine.OpenSubKey(LegacySettingsKey))
            {
                if (legacyKey == null)
                {
                    return;
                }

                Log.Info($"Migrating {type} settings from 'HKLM\\{LegacySettingsKey}'.");
                foreach (var name in legacyKey.GetValueNames().Where(name => legacyKey.GetValue(name) != null))
                {
                    keychain.Store(ServiceSettingsManager.SettingPrefix + name, legacyKey.GetValue(name).ToString());
                }
            }

            Registry.LocalMachine.DeleteSubKeyTree(LegacySettingsKey);
        }
    }
}
