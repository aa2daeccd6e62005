using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public class FIDO2Otp : IOtpSeed {
        public string Challenge { get; }
        public bool IsRegistrationFlow { get; }

        public FIDO2Otp(string challenge, bool isRegistrationFlow) {
            Challenge = challenge;
            IsRegistrationFlow = isRegistrationFlow;
        }

        /// <summary>
        /// Processing and FIDO2 are set before the task starts and input is requested.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler) {
            action.FIDO2 = true;
            action.Processing = true;

            handler.StartFIDO2OtpTask(action, this);
            handler.RequestNewInput(action);
        }

        /// <summary>
        /// FIDO2 has no onboarding defaults.
        /// </summary>
        public void DefaultActionData(OnBoardingOtpAction action) {}
    }


}
