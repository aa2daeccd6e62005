namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionRemoved
    {
        public SessionRemoved(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
