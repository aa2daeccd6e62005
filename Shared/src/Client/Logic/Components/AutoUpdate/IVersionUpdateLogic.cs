namespace Shared.Client.Logic.Components.AutoUpdate {
    public interface IVersionUpdateLogic {
        event UpdateStateChangedDelegate UpdateStateChanged;
        bool TriggerVersionUpdate(string url);
    }
}
