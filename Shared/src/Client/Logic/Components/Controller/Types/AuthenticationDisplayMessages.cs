namespace Shared.Client.Logic.Components.Controller.Types
{
    public class AuthenticationDisplayMessages
    {
        public AuthenticationDisplayMessages(string authenticationFailed)
        {
            AuthenticationFailed = authenticationFailed;
        }

        public string AuthenticationFailed { get; }
    }
}
