namespace Shared.Client.Logic.Components.ClientApps {
    using Shared.Client.Logic.Components.UserAction.Interfaces;

    /// <summary>
    /// Tells the user that an app shortcut could not be opened on this device.
    /// </summary>
    public class UnsupportedShortcutConsumable : IConsumable {
        public UnsupportedShortcutConsumable(string source) {
            Source = source;
        }

        public string Source { get; }
    }
}
