namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelAppUpdate
    {
        event AppUpdateDelegate OnAppUpdate;
    }
}
