using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;

namespace Stratus.WindowsClient.Proxy
{
    public class WindowsProxyAutoConfig : IProxyAutoConfig
    {
        // Needed to refresh after settings have changed.
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        // Results of the last refresh calls
        private static bool _settingsReturn, _refreshReturn;

        // Key of the saved proxy configuration in the AppDomain.
        public const string CurrentInternetConfigurationKey = "7D75AFAB-832C-4A55-AAE6-0EF634A6586F";

        [DllImport("wininet.dll", EntryPoint = "InternetSetOption")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public void SetOsProxyConfig(OsProxyConfig config)
        {
            try
            {
                var proxy = config.HttpProxy.Server + ":" + config.HttpProxy.Port;
                
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "AutoConfigURL", config.AutoConfigUrl);

                var connectionSettings = (byte[]) Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections",
                    "DefaultConnectionSettings", null);

                if (connectionSettings != null && connectionSettings.Length > 8)
                {
                    if (config.IsAutoConfigUrlEnabled)
                    {
                        connectionSettings[8] = 0x05;
                    }
                    else
                    {
                        connectionSettings[8] = 0x01;
                    }

                    if (config.HttpProxy.IsEnabled)
                    {
                        connectionSettings[8] |= 0x02;
                    }

                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections",
                        "DefaultConnectionSettings", connectionSettings);
                }

                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "ProxyEnable", config.HttpProxy.IsEnabled ? 1 : 0, RegistryValueKind.DWord);

                if (config.HttpProxy.IsEnabled)
                {
                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                        "ProxyServer", proxy);
                }

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "BadProxyExpiresTime", 5, RegistryValueKind.DWord);

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "EnableAutoProxyResultCache", 0, RegistryValueKind.DWord);

                _settingsReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                _refreshReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception e)
            {
                Log.Error("The proxy settings couldn't be updated. " + e.Message);
            }
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            try
            {
                var autoConfigUrl = (string) Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "AutoConfigURL", "");

                var connectionSettings = (byte[]) Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections",
                    "DefaultConnectionSettings", null);

                var proxyEnabled = false;
                var proxyEnableValue = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "ProxyEnable", null);

                if (proxyEnableValue != null)
                {
                    proxyEnabled = Convert.ToBoolean(proxyEnableValue);
                }

                var proxyServerString = (string) Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer",
                    "");

                var config = new OsProxyConfig
                {
                    AutoConfigUrl = autoConfigUrl,
                };

                if (proxyServerString != string.Empty)
                {
                    var proxyServer = proxyServerString.Split(new[] { ':' }, 2);
                    if (proxyServer.Length > 1)
                    {
                        config.HttpProxy.IsEnabled = proxyEnabled;
                        config.HttpProxy.Server = proxyServer[0];
                        config.HttpProxy.Port = proxyServer[1];
                    }
                }

                if (connectionSettings != null && connectionSettings.Length > 8)
                {
                    config.IsAutoConfigUrlEnabled = (connectionSettings[8] & 0x04) != 0;
                }

                return config;
            }
            catch (Exception e)
            {
                Log.Error("Error when trying to get current proxy configuration on user machine. " + e.Message);
            }

            return new OsProxyConfig();
        }

        /// <summary>
        /// Saves the user's current Internet configuration in AppDomain.
        /// </summary>
        public static void SaveCurrentInternetConfiguration()
        {
            var windowsProxyConfig = new WindowsProxyAutoConfig();

            var proxyConfig = windowsProxyConfig.GetOsProxyConfig();
            var appDomain = AppDomain.CurrentDomain;
            appDomain.SetData(CurrentInternetConfigurationKey, proxyConfig);
            appDomain.UnhandledException += UnhandledException;
        }

        /// <summary>
        /// Restores the user's Internet configuration when an unhandled exception occurs.
        /// </summary>
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var proxyConfig = (OsProxyConfig) AppDomain.CurrentDomain.GetData(CurrentInternetConfigurationKey);
            var windowsProxyConfig = new WindowsProxyAutoConfig();
            windowsProxyConfig.SetOsProxyConfig(proxyConfig ?? new OsProxyConfig());
        }
    }
}
