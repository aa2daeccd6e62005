using System.Diagnostics;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// Runs the device scripts of one file type.
    /// </summary>
    public abstract class ScriptExtensionHandler
    {
        /// <summary>File extension of the scripts it runs, with the dot (".ps1").</summary>
        public abstract string Extension { get; }

        /// <summary>The process that runs the script file and writes its claims as JSON to standard output.</summary>
        public abstract ProcessStartInfo CreateStartInfo(string scriptPath);
    }
}
