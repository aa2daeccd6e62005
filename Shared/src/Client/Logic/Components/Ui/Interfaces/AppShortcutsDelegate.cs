using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public delegate void AppShortcutsDelegate(AppShortcutStore appShortcutStore);
}
