using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The controller requires a one-time password to on-board the user.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public OnBoardingOtpException() : base("On-boarding requires a one-time password.")
        {
        }

        public string OtpMessage { get; set; }

        public string Username { get; set; }
    }
}
