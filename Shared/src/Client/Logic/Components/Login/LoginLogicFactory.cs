using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        // needs AppConfiguration (settings, secure storage), the ActionCenter and LogicFactory's one ControllerLoginApi
        public LoginLogicFactory(AppConfiguration config, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi)
        {
            // No FIDO2 authenticator channel exists on this platform.
            _loginHandlerFactory = new LoginHandlerFactory(new ProviderHandlerFactory(), config.SettingsManager,
                config.SecureStorage, actionCenter, controllerLoginApi, null);
        }

        /// <summary>
        /// PLAP signs in only when the logon screen asks for it, never automatically.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, bool isPlap)
        {
            return new LoginLogic(loginData, shouldAutoLogin && !isPlap, _loginHandlerFactory);
        }
    }
}
