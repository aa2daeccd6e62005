using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public interface IOtpSeed {
        void InitializeAction(OtpAction action, OtpRemedyHandler handler);
        void DefaultActionData(OnBoardingOtpAction action);
    }
}
