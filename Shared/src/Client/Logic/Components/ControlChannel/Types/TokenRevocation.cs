namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRevocation
    {
        public TokenRevocation(string id, string reason, int timeLeft)
        {
            TokenId = id;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }
        public string Reason { get; }
        public int TimeLeft { get; }
    }
}
