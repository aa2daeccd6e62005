using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// On-boards the device with the one-time password the user enters (authenticator app, RADIUS challenge).
    /// </summary>
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        public OnBoardingOtpLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData)
            : this(actionCenter, controllerLoginApi, loginData, false)
        {
        }

        protected OnBoardingOtpLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData, bool push)
            : base(actionCenter, controllerLoginApi, loginData, CreateAction(loginData, push))
        {
        }

        /// <summary>A renewed service configuration (SubmitWithLinks) ends the on-boarding: the sign-in starts again.</summary>
        public override bool Canceled => base.Canceled || Action.ConfigRenewed;

        private static OnBoardingOtpAction CreateAction(LoginData loginData, bool push)
        {
            var message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(loginData.OnBoardingOtpMessage ?? "", loginData.OnBoardingOtpSeed);
            var action = new OnBoardingOtpAction(message, push);
            loginData.OnBoardingOtpSeed.DefaultActionData(action);
            return action;
        }

        protected virtual string GetOtp()
        {
            return Action.Otp;
        }

        protected override void Connect()
        {
            var canceled = false;
            try
            {
                ControllerLoginApi.LoginWithOnBoardingOtp(LoginData, GetOtp(), ref canceled);
            }
            catch (RadiusReinitializeException)
            {
                // The challenge is used up: the next answer belongs to a new one.
                LoginData.OnBoardingOtpSeed = ControllerLoginApi.InitializeOnBoardingOtpSeed();
                throw;
            }
        }
    }
}
