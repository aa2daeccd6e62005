namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public interface IUserAction {
        string Id { get; }
    }
}
