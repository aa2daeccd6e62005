namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public abstract class OtpSeedWithTimeout : IOtpSeed {

        /// <summary>
        /// Subclasses set this in their constructors; otherwise it stays 0.
        /// </summary>
        public int Timeout { get; protected set; }

        protected OtpSeedWithTimeout() {}

        public abstract void InitializeAction(Ui.ProviderActions.OtpAction action, OtpRemedyHandler handler);
        public abstract void DefaultActionData(Ui.ProviderActions.OnBoardingOtpAction action);
    }
}
