/*
 * Holds the services login handlers need and builds the handler for a given login. Handlers for
 * identity providers are built by the provider stored in the login data, which receives these
 * services. Onboarding OTP handlers are chosen here by the seed's runtime type: push and FIDO2
 * seeds each get their own handler, and only the FIDO2 handler receives the FIDO2 communication
 * service.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ActionCenter _actionCenter;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IFIDO2Communication _fido2Communication;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
            ISecureStorage secureStorage, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _fido2Communication = fido2Communication;
        }

        public ILoginHandler CreateFromProvider(LoginData loginData)
        {
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _controllerLoginApi,
                _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
        }

        public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData)
        {
            // A null seed fails both type checks and gets the general OTP handler below.
            if (loginData.OnBoardingOtpSeed is PushOtp)
            {
                return new OnBoardingOtpPushLoginHandler(_actionCenter, _controllerLoginApi, loginData);
            }

            if (loginData.OnBoardingOtpSeed is FIDO2Otp)
            {
                return new OnBoardingOtpFIDO2LoginHandler(_actionCenter, _controllerLoginApi, _fido2Communication,
                    loginData);
            }

            return new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, loginData);
        }
    }
}
