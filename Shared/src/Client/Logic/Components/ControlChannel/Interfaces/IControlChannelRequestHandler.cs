namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelRequestHandler
    {
        bool ResultCollected();
        bool GetResult();
    }
}
