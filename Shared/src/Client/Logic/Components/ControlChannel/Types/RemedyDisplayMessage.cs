using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyDisplayMessage : IConsumable
    {
        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
        }

        public string Message { get; }
        public string ActionIdentifier { get; }

        public override string ToString() => $"Message: {Message}, ActionIdentifier: {ActionIdentifier}";
    }
}
