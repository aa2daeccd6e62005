using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Debug;

namespace Windows.Shared.Utils
{
    public static class InstallerUtils
    {
        private const int ErrorSuccessRebootRequired = 3010;

        public static bool RunInstaller(string installerPath, out int exitCode, string arguments)
        {
            try
            {
                Log.Info($"Running installer '{installerPath}' with arguments '{arguments}'");
                using var process = Process.Start(new ProcessStartInfo(installerPath, arguments) { UseShellExecute = false, CreateNoWindow = true });
                process.WaitForExit();
                exitCode = process.ExitCode;
                return true;
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is IOException)
            {
                Log.Warn($"Could not run installer '{installerPath}' with reason '{e.Message}'");
                exitCode = -1;
                return false;
            }
        }

        public static bool VerifyExitCode(int exitCode)
        {
            return exitCode == 0 || exitCode == ErrorSuccessRebootRequired;
        }
    }
}
