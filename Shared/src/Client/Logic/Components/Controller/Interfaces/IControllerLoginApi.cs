namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The controller's login operations (implemented by ControllerLoginApi).
    /// </summary>
    public interface IControllerLoginApi
    {
    }
}
