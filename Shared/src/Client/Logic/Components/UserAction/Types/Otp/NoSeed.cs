using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public class NoSeed : IOtpSeed {
        /// <summary>
        /// No seed data exists, so this only requests input.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler) {
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action) {}
    }
}
