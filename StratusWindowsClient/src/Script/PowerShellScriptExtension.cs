using System.Diagnostics;
using Shared.Client.App.Configuration;

namespace Stratus.WindowsClient.Script
{
    public class PowerShellScriptExtension : ScriptExtensionHandler
    {
        public override string Extension => ".ps1";

        public override ProcessStartInfo CreateStartInfo(string scriptPath)
        {
            return new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"");
        }
    }
}
