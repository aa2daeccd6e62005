namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRenewal
    {
        public TokenRenewal(string id, int timeLeft)
        {
            TokenId = id;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }
        public int TimeLeft { get; }
    }
}
