namespace Shared.Client.Logic.Components.Ui {
    public delegate void OnUserInputDelegate();
}
