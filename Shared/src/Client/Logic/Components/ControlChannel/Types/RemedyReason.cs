using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyReason : IConsumable
    {
        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public override string ToString() => $"Message: {Message}, RemedyProperties: {RemedyProperties}, ActionIdentifier: {ActionIdentifier}";
    }
}
