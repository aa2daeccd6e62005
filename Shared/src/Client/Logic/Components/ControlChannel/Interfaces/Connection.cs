namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum Connection
    {
        Connected,
        Disconnected
    }
}
