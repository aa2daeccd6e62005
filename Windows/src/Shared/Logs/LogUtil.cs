/*
 * Reads the main log level and the PLAP log level from registry values through one shared helper.
 * The helper parses the text into LogLevel, and when the value is missing or unrecognized it falls
 * back to Info and returns false.
 */
using System;
using Shared.Debug;
using Windows.Shared.SettingsManagement;

namespace Windows.Shared.Logs
{
    public static class LogUtil
    {
        public static bool ReadLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(Resources.RegistryQueries.RegistryLogLevel, out parsedLogLevel);
        }

        public static bool ReadPlapLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(Resources.RegistryQueries.RegistryPlapLogLevel, out parsedLogLevel);
        }

        private static bool ReadLogLevelKey(RegistryQuery query, out LogLevel parsedLogLevel)
        {
            // Used regardless of 32/64 architecture as configured by installer
            var value = RegistryManager.ReadRegValue(query, Microsoft.Win32.RegistryView.Registry32);
            // Parsing ignores case, so 'INFO' and 'info' both give LogLevel.Info; an empty or
            // missing value is not parsed at all.
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out parsedLogLevel))
            {
                return true;
            }

            parsedLogLevel = LogLevel.Info;
            return false;
        }
    }
}
