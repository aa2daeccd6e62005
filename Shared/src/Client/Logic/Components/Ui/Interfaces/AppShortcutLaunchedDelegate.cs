namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
}
