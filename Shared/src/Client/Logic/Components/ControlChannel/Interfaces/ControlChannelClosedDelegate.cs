namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);
}
