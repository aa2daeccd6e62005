using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// On-boards the device with a push the user confirms on a registered device; the push is sent right away.
    /// </summary>
    public class OnBoardingOtpPushLoginHandler : OnBoardingOtpLoginHandler
    {
        private const string PushOtp = "push";

        public OnBoardingOtpPushLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData)
            : base(actionCenter, controllerLoginApi, loginData, true)
        {
        }

        public override void Start(ErrorMessage logoutErrorMessage, bool autoLogin)
        {
            base.Start(logoutErrorMessage, autoLogin);
            Action.Submit();
        }

        protected override string GetOtp()
        {
            return PushOtp;
        }
    }
}
