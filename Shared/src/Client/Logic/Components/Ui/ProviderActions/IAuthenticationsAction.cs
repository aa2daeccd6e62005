namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public interface IAuthenticationsAction {
    }
}
