namespace Shared.Client.Logic.Components.Ui {
    public delegate void OnStateChangeDelegate(ActionState state);
}
