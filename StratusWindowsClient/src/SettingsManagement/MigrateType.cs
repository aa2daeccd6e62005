namespace Stratus.WindowsClient.SettingsManagement
{
    public enum MigrateType
    {
        /// <summary>The machine-wide settings of the service.</summary>
        System
    }
}
