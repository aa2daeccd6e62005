using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Runs one sign-in: the identity provider's login handler, then on-boarding with an OTP if the controller asks.
    /// </summary>
    public class LoginLogic
    {
        private readonly LoginData _loginData;
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly bool _autoLogin;
        private ILoginHandler _loginHandler;
        private bool _onBoarding;

        public LoginLogic(LoginData loginData, bool autoLogin, LoginHandlerFactory loginHandlerFactory)
        {
            _loginData = loginData;
            _autoLogin = autoLogin;
            _loginHandlerFactory = loginHandlerFactory;
        }

        /// <returns>true once signed in</returns>
        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout)
        {
            if (_loginHandler == null || _onBoarding && _loginHandler.Canceled)
            {
                Log.Info($"Signing in to '{_loginData.ControllerUrl}' with '{_loginData.IdentityProvider.Name}'.");
                StartLoginHandler(_loginHandlerFactory.CreateFromProvider(_loginData), logoutErrorMessage, _autoLogin && !removeCredentialsOnLogout);
                _onBoarding = false;
            }

            if (_loginHandler.Process())
            {
                return true;
            }

            if (_loginHandler.OnBoardingRequired)
            {
                StartLoginHandler(_loginHandlerFactory.CreateOnBoardingOtpLoginHandler(_loginData), null, false);
                _onBoarding = true;
            }

            return false;
        }

        public void Dispose()
        {
            _loginHandler?.Dispose();
        }

        private void StartLoginHandler(ILoginHandler loginHandler, ErrorMessage logoutErrorMessage, bool autoLogin)
        {
            _loginHandler?.Dispose();
            _loginHandler = loginHandler;
            _loginHandler.Start(logoutErrorMessage, autoLogin);
        }
    }
}
