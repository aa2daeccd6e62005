/*
 * Full registry paths with a hive prefix. Each of the three derived values appends a value name to
 * RegistryArp, which already ends in a backslash, so RegistryInstallLocation reads as the
 * uninstall key followed by InstallLocation.
 */
namespace Windows.Shared.Resources
{
    public static class RegistryConstants
    {
        public const string RegistryArp = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix\";
        public const string RegistryArpSoftware = @"HKLM\Software\\EvsaTix\\Full\";
        public const string RegistryRunPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\EvsaTix SDP";
        public const string RegistryExecutablePath = RegistryArp + "ExecutableLocation";
        public const string RegistryExecutableServicePath = RegistryArp + "ExecutableServiceLocation";
        public const string RegistryInstallLocation = RegistryArp + "InstallLocation";
    }
}
