namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /**
     * Marks a control channel that raises remedy, token and close events for its gateway.
     **/
    public interface IControlChannelEvents
    {
    }
}
