using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public class SecretOtp : IOtpSeed {
        private readonly string _secret;
        private readonly string _barcode;
        private readonly string _otpAuthUrl;

        public SecretOtp(string secret, string barcode, string otpAuthUrl) {
            _secret = secret;
            _barcode = barcode;
            _otpAuthUrl = otpAuthUrl;
        }

        /// <summary>
        /// The seed information action is requested before Secret, Barcode and OtpUrl are assigned
        /// to the action.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler) {
            handler.RequestOtpSeedInformationAction(this, action);

            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpUrl = _otpAuthUrl;
        }

        public void DefaultActionData(OnBoardingOtpAction action) {
            // Defaults are copied only when a secret exists; otherwise Barcode and OtpAuthUrl keep
            // their values even if they are set here.
            if (!string.IsNullOrEmpty(_secret)) {
                action.Secret = _secret;
                action.Barcode = _barcode;
                action.OtpAuthUrl = _otpAuthUrl;
            }
        }

        /// <summary>
        /// Builds the information action from the same three values given to the constructor.
        /// </summary>
        internal OtpSeedInformationAction ToInfoAction(string message) {
            return new OtpSeedInformationAction(message, _secret, _barcode, _otpAuthUrl);
        }
    }
}
