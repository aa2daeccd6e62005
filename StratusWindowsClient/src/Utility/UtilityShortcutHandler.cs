using Shared.Client.Logic.Components.Ui.Interfaces;
using Stratus.WindowsClient.Options;

namespace Stratus.WindowsClient.Utility
{
    /// <summary>
    /// App shortcuts of the per-user client: it runs in the user's session, so it opens them there as `utility -o` does.
    /// </summary>
    public class UtilityShortcutHandler : IShortcutHandler
    {
        public bool HandleUrl(string url) => UtilityCommands.Run(new UtilityOptions { OpenProcess = url }) == 0;
    }
}
