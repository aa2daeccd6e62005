using Windows.Shared.SettingsManagement;

namespace Windows.Shared.Resources
{
    /// <summary>
    /// Values the product's installer writes under HKLM\SOFTWARE\EvsaTix (Upgraded is written by the updater).
    /// </summary>
    public static class RegistryQueries
    {
        private const string ApplicationKey = @"SOFTWARE\" + ApplicationConstants.RegKeyId;
        private const string UpdaterKey = ApplicationKey + @"\Updater";

        public static RegistryQuery RegistryIsPlap { get; } = new RegistryQuery(ApplicationKey, "IsPlap");
        public static RegistryQuery RegistryApplicationAlwaysOn { get; } = new RegistryQuery(ApplicationKey, "AlwaysOn");
        public static RegistryQuery RegistryApplicationServiceExecutable { get; } = new RegistryQuery(ApplicationKey, "ServiceExecutable");
        public static RegistryQuery RegistryApplicationUiExecutable { get; } = new RegistryQuery(ApplicationKey, "UiExecutable");
        public static RegistryQuery RegistryApplicationInstallationDirectory { get; } = new RegistryQuery(ApplicationKey, "InstallDirectory");
        public static RegistryQuery RegistryAutoUpdateRebootFileLocationQuery { get; } = new RegistryQuery(ApplicationKey, "RebootUpdateFile");
        public static RegistryQuery RegistryLogLevel { get; } = new RegistryQuery(ApplicationKey, "LogLevel");
        public static RegistryQuery RegistryPlapLogLevel { get; } = new RegistryQuery(ApplicationKey, "PlapLogLevel");
        public static RegistryQuery RegistryUpdaterInstallLocationQuery { get; } = new RegistryQuery(UpdaterKey, "InstallLocation");
        public static RegistryQuery RegistryUpdaterServiceInstallLocationQuery { get; } = new RegistryQuery(UpdaterKey, "ServiceExecutable");
        public static RegistryQuery RegistryUpdaterBootloaderInstallLocationQuery { get; } = new RegistryQuery(UpdaterKey, "BootloaderExecutable");
        public static RegistryQuery RegistryUpdaterUpgradeLocationQuery { get; } = new RegistryQuery(UpdaterKey, "UpgradeLocation");
        public static RegistryQuery RegistryUpdaterUpgradedQuery { get; } = new RegistryQuery(UpdaterKey, "Upgraded");
    }
}
