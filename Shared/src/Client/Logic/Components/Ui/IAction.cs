namespace Shared.Client.Logic.Components.Ui {
    public interface IAction {
        void WaitForUserInput();
        void Finish();
    }
}
