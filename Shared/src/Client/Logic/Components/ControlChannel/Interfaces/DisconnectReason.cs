namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum DisconnectReason
    {
        General
    }
}
