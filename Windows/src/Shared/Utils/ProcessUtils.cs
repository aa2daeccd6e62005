using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Shared.Debug;

namespace Windows.Shared.Utils
{
    public static class ProcessUtils
    {
        public static void CloseProcess(string processName, bool kill, int timeoutMs)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        Log.Info($"Closing process '{processName}' ({process.Id})");
                        if (kill)
                        {
                            process.Kill();
                        }
                        else
                        {
                            process.CloseMainWindow();
                        }

                        process.WaitForExit(timeoutMs);
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
                    {
                        Log.Warn($"Could not close process '{processName}' with reason '{e.Message}'");
                    }
                }
            }
        }

        public static bool WaitForProcToExit(string processName, int timeoutMs)
        {
            return Process.GetProcessesByName(processName).All(process =>
            {
                using (process)
                {
                    return process.WaitForExit(timeoutMs);
                }
            });
        }
    }
}
