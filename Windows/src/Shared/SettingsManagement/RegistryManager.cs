using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Shared.Debug;

namespace Windows.Shared.SettingsManagement
{
    public static class RegistryManager
    {
        public static string ReadRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(query.Key);
                return key?.GetValue(query.Name)?.ToString();
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException)
            {
                Log.Warn($"Could not read registry value '{query}' with reason '{e.Message}'");
                return null;
            }
        }

        public static int ReadRegValueInt(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            return int.TryParse(ReadRegValue(query, view), out var value) ? value : 0;
        }

        public static void WriteRegValue(RegistryQuery query, object value)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var key = baseKey.CreateSubKey(query.Key);
            key.SetValue(query.Name, value);
        }
    }
}
