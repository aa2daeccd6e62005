using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>Sign-in step that on-boards this device with a one-time password (code or push).</summary>
    public class OnBoardingOtpAction : LoginAction {
        public string Message { get; }
        public bool Push { get; }
        public bool WaitingPush => Push && Authenticating;
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }
        public string Otp { get; set; }

        public OnBoardingOtpAction(string message, bool push) {
            Message = message;
            Push = push;
        }

        /// <summary>A service has no one to enter the one-time password.</summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager) =>
            throw new OnboardingProviderNotSupportedException();
    }
}
