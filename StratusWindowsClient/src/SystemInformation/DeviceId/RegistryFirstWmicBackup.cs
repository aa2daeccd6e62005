using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using Shared.Debug;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// The device id: the machine GUID from the registry, else the product UUID from WMI.
    /// </summary>
    public class RegistryFirstWmicBackup
    {
        public string GetDeviceId()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrEmpty(machineGuid))
                {
                    return machineGuid;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Could not read MachineGuid from the registry: '{e.Message}'");
            }

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                return searcher.Get().Cast<ManagementBaseObject>().Select(product => product["UUID"]?.ToString()).FirstOrDefault();
            }
            catch (Exception e)
            {
                Log.Warn($"Could not read the product UUID from WMI: '{e.Message}'");
                return null;
            }
        }
    }
}
