namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PostAuthenticationResponse
    {
        public PasswordWarning PasswordWarning { get; set; }
    }
}
