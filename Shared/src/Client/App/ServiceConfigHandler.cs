using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    /// <summary>
    /// Signs the headless service in with the stored configuration: answers its login actions from the configurator
    /// manager and applies a renewed configuration.
    /// </summary>
    public class ServiceConfigHandler : IServiceConfigHandler
    {
        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configuratorManager;
        private readonly IPlatformTools _platformTools;
        private string _loginError;

        public ServiceConfigHandler(ActionCenter actionCenter, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
        {
            _actionCenter = actionCenter;
            _configuratorManager = configuratorManager;
            _platformTools = platformTools;

            _actionCenter.OnPendingConsumerActionsUpdated += () => RespondToLoginAction(false);
        }

        public string PlapStatus
        {
            get
            {
                // The connected values have two names each: report the service's ones
                var status = _actionCenter.ConnectionStatus;
                return status.IsLoggedIn() && !_platformTools.ShouldIBeRunning ? "Paused"
                    : status == ConnectionStatus.ConnectedAll ? nameof(ConnectionStatus.ConnectedAll)
                    : status == ConnectionStatus.ConnectedPartial ? nameof(ConnectionStatus.ConnectedPartial)
                    : status == ConnectionStatus.ConnectedNone ? nameof(ConnectionStatus.ConnectedNone)
                    : status.ToString();
            }
        }

        public string SetupError
        {
            get
            {
                if (_actionCenter.ConnectionStatus.IsLoggedIn())
                {
                    return null;
                }

                string setupError = null;
                _actionCenter.SetupLogic.RetrieveSetup(e => setupError = e.Message);
                return setupError ?? _loginError;
            }
        }

        public void SetConfigRenewed()
        {
            _loginError = null;
            _actionCenter.SetupLogic.RetrieveSetup();

            if (_actionCenter.ConnectionStatus.IsLoggedIn())
            {
                Log.Info("Configuration renewed, signing out to sign in with it.");
                _actionCenter.Logout(null, false);
                return;
            }

            RespondToLoginAction(true);
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            SetConfigRenewed();
        }

        public bool RequestLogout()
        {
            if (!_actionCenter.ConnectionStatus.IsLoggedIn())
            {
                return false;
            }

            Log.Info("Logging out headless service.");
            _actionCenter.Logout(null, true);
            return true;
        }

        private void RespondToLoginAction(bool configRenewed)
        {
            var loginAction = _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>().FirstOrDefault();
            if (loginAction == null || loginAction.Authenticating)
            {
                return;
            }

            var errors = loginAction.GetErrorMessages()?.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
            if (!configRenewed && errors?.Count > 0)
            {
                // The same configuration would fail again: wait for a new one
                _loginError = string.Join(" ", errors);
                Log.Warn($"Sign-in failed: '{_loginError}'");
                return;
            }

            if (loginAction is CredentialsLoginAction && _configuratorManager.GetCredentials() == null)
            {
                _loginError = "No credentials are set.";
                Log.Warn(_loginError);
                return;
            }

            Log.Debug($"Answering '{loginAction.GetType().Name}' with the stored configuration.");
            try
            {
                loginAction.ServiceResponse(_configuratorManager);
            }
            catch (OnboardingProviderNotSupportedException)
            {
                // Signing in again would only ask again: wait for a new configuration
                _loginError = "On-boarding this device is not supported by the headless service.";
                Log.Warn(_loginError);
            }
            catch (ProviderNotSupportedException)
            {
                _loginError = "The identity provider is not supported by the headless service.";
                loginAction.Cancel();
            }
        }
    }
}
