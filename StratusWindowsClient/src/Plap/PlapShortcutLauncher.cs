using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using System;
using Windows.Shared.Utils;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// When a user clicks on the shortcut we need to ensure that the launch of the application
    /// gets the same right environment to continue the OAuth flow.
    /// </summary>
    public class PlapShortcutLauncher : IShortcutHandler
    {
        private readonly string _servicePath;

        public PlapShortcutLauncher(string servicePath)
        {
            _servicePath = servicePath;
        }

        public bool HandleUrl(string url)
        {
            try
            {
                var processInfo = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, GetLaunchString(url), null, false);
                ProcessExtensions.WaitForProcess(processInfo, 60000);

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to launch application as user $" + e.Message);
                return false; 
            }
        }

        private string GetLaunchString(string url)
        {
            var safeUrl = url?.Replace("\\", "%5C").Replace("\"", "%22");
            return $" utility -o \"{safeUrl}\"";
        }
    }
}
