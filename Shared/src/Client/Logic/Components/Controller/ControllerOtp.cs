using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        /// <summary>
        /// The message for a rejected one-time password, by the kind of second factor.
        /// </summary>
        public static string GetOtpErrorMessage(bool push, bool fido2, bool isHttpErrorInvalidInput)
        {
            if (!isHttpErrorInvalidInput)
            {
                return DisplayMessages.InternalError;
            }

            if (push)
            {
                return "The sign-in was not confirmed on your device.";
            }

            return fido2 ? "The security key could not be verified." : "The one-time password is not valid.";
        }
    }
}
