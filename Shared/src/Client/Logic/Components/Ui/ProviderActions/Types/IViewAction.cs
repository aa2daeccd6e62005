namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types {
    public interface IViewAction {
    }
}
