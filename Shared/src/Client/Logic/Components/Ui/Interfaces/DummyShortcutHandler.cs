using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    /// <summary>
    /// Shortcut handler of clients without a desktop session (headless service): app shortcuts cannot be opened there.
    /// </summary>
    public class DummyShortcutHandler : IShortcutHandler {
        public bool HandleUrl(string url) {
            Log.Warn($"Cannot open app shortcut '{url}' without a desktop session.");
            return false;
        }
    }
}
