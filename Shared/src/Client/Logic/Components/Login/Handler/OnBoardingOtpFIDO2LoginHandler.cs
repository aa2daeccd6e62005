using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// On-boards the device with a FIDO2 security key; the controller verifies it, the user's answer goes as the OTP.
    /// </summary>
    public class OnBoardingOtpFIDO2LoginHandler : OnBoardingOtpLoginHandler
    {
        // The IFIDO2Communication channel offers nothing to call here: the controller runs the FIDO2 ceremony.
        public OnBoardingOtpFIDO2LoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication, LoginData loginData) : base(actionCenter, controllerLoginApi, loginData)
        {
        }

        public override void Start(ErrorMessage logoutErrorMessage, bool autoLogin)
        {
            var seed = (FIDO2Otp) LoginData.OnBoardingOtpSeed;
            Log.Info($"Starting FIDO2 {(seed.IsRegistrationFlow ? "registration" : "authentication")} for on-boarding.");
            base.Start(logoutErrorMessage, autoLogin);
        }
    }
}
