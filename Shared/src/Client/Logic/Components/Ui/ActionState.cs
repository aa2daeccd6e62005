namespace Shared.Client.Logic.Components.Ui {
    public enum ActionState {
        WaitingForUserInput,
        UserInputReceived,
        Done,
        Cancelled
    }
}
