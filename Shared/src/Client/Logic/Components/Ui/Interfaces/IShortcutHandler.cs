namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public interface IShortcutHandler {
        bool HandleUrl(string url);
    }
}
