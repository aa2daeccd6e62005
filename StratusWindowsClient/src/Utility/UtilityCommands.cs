using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Stratus.WindowsClient.Options;

namespace Stratus.WindowsClient.Utility
{
    /// <summary>
    /// The hidden 'utility' verb, started in the user's session by the SSO service (UserLoginContext, PlapShortcutLauncher).
    /// </summary>
    public static class UtilityCommands
    {
        private const int TrayWaitTimeoutMs = 60000;
        private const int TrayPollIntervalMs = 500;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        public static int Run(UtilityOptions options)
        {
            try
            {
                if (options.WaitForWindows)
                {
                    return WaitForTray() ? 0 : 1;
                }

                var startInfo = options.OpenProcess != null ? new ProcessStartInfo(options.OpenProcess)
                    : options.Rdp != null ? new ProcessStartInfo("mstsc.exe", $"/v:{options.Rdp}")
                    : options.Ssh != null ? new ProcessStartInfo("ssh.exe", options.Ssh)
                    : null;
                if (startInfo == null)
                {
                    Console.Error.WriteLine("No utility option given.");
                    return -1;
                }

                startInfo.UseShellExecute = true;
                Process.Start(startInfo)?.Dispose();
                return 0;
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                Console.Error.WriteLine($"Utility failed: {e.Message}");
                return -1;
            }
        }

        private static bool WaitForTray()
        {
            for (var waited = 0; waited < TrayWaitTimeoutMs; waited += TrayPollIntervalMs)
            {
                if (FindWindow("Shell_TrayWnd", null) != IntPtr.Zero)
                {
                    return true;
                }

                Thread.Sleep(TrayPollIntervalMs);
            }

            return false;
        }
    }
}
