namespace Shared.Client.Logic.Components.ClientIdle
{
    public delegate void ClientIdleTriggerDelegate();
}
