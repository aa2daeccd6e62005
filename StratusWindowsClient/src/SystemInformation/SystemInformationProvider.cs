using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility.Version;
using Stratus.WindowsClient.SystemInformation.DeviceId;

namespace Stratus.WindowsClient.SystemInformation
{
    public class SystemInformationProvider : ISystemInformationProvider
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string FirewallPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        private static readonly string[] FirewallProfiles = { "DomainProfile", "StandardProfile", "PublicProfile" };

        private readonly RegistryFirstWmicBackup _deviceIdProvider;

        public SystemInformationProvider(RegistryFirstWmicBackup deviceIdProvider)
        {
            _deviceIdProvider = deviceIdProvider;
        }

        public Os OsInformation => new Os("Windows", GetOsVersion());

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        public Dictionary<string, object> GetCustomSystemInformation()
        {
            var information = new Dictionary<string, object> { { "hostname", Environment.MachineName } };
            var deviceId = _deviceIdProvider.GetDeviceId();
            if (deviceId != null)
            {
                information.Add("deviceId", deviceId);
            }

            return information;
        }

        public bool IsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            return CultureInfo.CurrentUICulture.Name;
        }

        public bool IsFirewallEnabled()
        {
            return FirewallProfiles.Any(profile => Registry.GetValue(FirewallPolicyKey + profile, "EnableFirewall", 0) is int enabled && enabled == 1);
        }

        // Environment.OSVersion reports Windows 8 on later versions to programs without a compatibility manifest
        private static string GetOsVersion()
        {
            var major = Registry.GetValue(CurrentVersionKey, "CurrentMajorVersionNumber", null);
            var minor = Registry.GetValue(CurrentVersionKey, "CurrentMinorVersionNumber", null);
            var build = Registry.GetValue(CurrentVersionKey, "CurrentBuildNumber", null);

            return major != null && minor != null && build != null ? $"{major}.{minor}.{build}" : Environment.OSVersion.Version.ToString();
        }
    }
}
