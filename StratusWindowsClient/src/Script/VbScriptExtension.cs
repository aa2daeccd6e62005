using System.Diagnostics;
using Shared.Client.App.Configuration;

namespace Stratus.WindowsClient.Script
{
    public class VbScriptExtension : ScriptExtensionHandler
    {
        public override string Extension => ".vbs";

        public override ProcessStartInfo CreateStartInfo(string scriptPath)
        {
            return new ProcessStartInfo("cscript.exe", $"//NoLogo //B \"{scriptPath}\"");
        }
    }
}
