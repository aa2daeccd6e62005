namespace Shared.Client.Logic.Components.UserAction.Interfaces {
    /// <summary>Something the user is to be told or asked; UserActionLifeCycleLogic turns it into a user action.</summary>
    public interface IConsumable {
    }
}
