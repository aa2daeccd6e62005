using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's warning that the password expires soon, to be shown to the user.
    /// </summary>
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Message = message;
            Expires = expires;
        }

        public string Message { get; }

        public string Expires { get; }
    }
}
