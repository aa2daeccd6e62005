/*
 * Handles a service login for a caller that polls for progress. The ActionCenter's pending-actions
 * event feeds ConsumerActionsUpdated, which keeps the first pending login action. For that action
 * it records errors, stores an onboarding action, leaves a ready authentication action alone, or
 * answers it from the configuration manager. Initialize and Login reset or resubmit through
 * SetConfigRenewed, and Onboard submits a pin. GetPlapLoginContract turns the shared fields and
 * the connection status into a LoginContract. Login refuses until a ready authentication action is
 * stored, which Initialize arranges by logging out or reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Service.Exceptions;
using Shared.Service;
using Shared.Service.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Windows.Shared.UserSessionInfo;
using static Stratus.WindowsClient.Utility.Graphics;

namespace Stratus.WindowsClient.Plap.RpcService
{
    public class PlapLoginHandler : IServiceConfigHandler, IDisposable
    {
        public enum InitializeStatusCode
        {
            Initializing, Initialized, AlreadyLoggedIn, OtherUserLoggedIn
        }

        /// <summary>
        /// The Status field of each LoginContract carries these names through ToString.
        /// </summary>
        public enum LoginState
        {
            Stopped, Waiting, Success, OnboardingRequired, Error, ErrorOnboarding
        }

        private enum ErrorCode
        {
            Success, Generic, Onboarding
        }

        /// <summary>
        /// Set by a failed setup retrieval, by error messages on an action, or by an unsupported
        /// provider. Cleared by CleanState. It selects the Error or ErrorOnboarding state and fills
        /// the Error text.
        /// </summary>
        private ServiceError<ErrorCode> _lastError;

        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;

        /// <summary>
        /// Set only by Dispose. Its only effect is that HandleLoginAction ignores later actions.
        /// </summary>
        private bool _stopRunning;

        /// <summary>
        /// Set when a submit or a pin goes out. Cleared on logout, on action errors and on cancel.
        /// It separates Waiting from Stopped in GetLoginContract.
        /// </summary>
        private bool _loginOnGoing;

        /// <summary>
        /// Set once a pin is submitted, so GetPlapLoginContract stops reporting OnboardingRequired
        /// for the same action.
        /// </summary>
        private bool _onboarding;

        /// <summary>
        /// Holds the last non-null action from ConsumerActionsUpdated. CleanState leaves it in
        /// place. Only Initialize resets it, after a logout.
        /// </summary>
        private ILoginAction _loginAction;
        /// <summary>
        /// CleanState leaves this in place, so a waiting push message stays available after
        /// Onboard. Only Initialize clears it.
        /// </summary>
        private OnBoardingOtpAction _onboardingAction;

        public string SetupError { get; private set; }
        public string PlapStatus => GetConnectionStatusString(_actionCenter.ConnectionStatus);

        public PlapLoginHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;

            // From here on, every change in pending actions reaches ConsumerActionsUpdated.
            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
        }

        public void Dispose()
        {
            _stopRunning = true;
        }

        /// <summary>
        /// Resets the action center and the error and progress flags. The stored login and
        /// onboarding actions are kept.
        /// </summary>
        private void CleanState()
        {
            _actionCenter.CleanState();
            _lastError = null;
            _onboarding = false;
            _loginOnGoing = false;
        }

        /// <summary>
        /// After a reset, setup is retrieved with an error callback. Then the stored action, or
        /// failing that the first pending one, is submitted. With no action, a logged-in service is
        /// logged out; otherwise the code waits for ConsumerActionsUpdated to supply an action.
        /// </summary>
        public void SetConfigRenewed()
        {
            CleanState();
            _actionCenter.SetupLogic.RetrieveSetup(e =>
            {
                // Recorded as Generic, so GetLoginContract reports Error unless the connection is
                // ConnectedAll.
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, e.Message);
                SetupError = e.Message;
            });
            var loginAction = _loginAction ?? GetLoginAction();
            if (loginAction == null)
            {
                if (_actionCenter.ConnectionStatus.IsLoggedIn())
                {
                    // Possibly stopped manually, ensure to logout regularly
                    Log.Debug("No action exists and service is connected, logout!");
                    RequestLogout();
                }
                else
                {
                    Log.Warn("No action exists, wait for service to respond with new");
                }
                return;
            }
            // Set before submitting, so a poll that comes in meanwhile reports Waiting rather than
            // Stopped.
            _loginOnGoing = true;
            loginAction.SubmitWithLinks(false, true);
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            SetConfigRenewed();
        }

        private bool IsAuthenticationActionReady(ILoginAction loginAction)
        {
            // The property pattern also rejects null. The action must not be authenticating and
            // must implement IAuthenticationsAction.
            return loginAction is { Authenticating: false } && loginAction is IAuthenticationsAction;
        }

        /// <summary>
        /// The same-user check runs before the active-session check, so a user whose own session is
        /// active still gets AlreadyLoggedIn. OtherUserLoggedIn returns without touching any state.
        /// </summary>
        public InitializeStatusCode Initialize(string username, string domain, string loggedInPlapUser, bool userActiveSession)
        {
            if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
            {
                Log.Info("Requested user is already logged in.");
                return InitializeStatusCode.AlreadyLoggedIn;
            }

            if (userActiveSession)
            {
                Log.Info("There is another user logged in already.");
                return InitializeStatusCode.OtherUserLoggedIn;
            }

            // Cleanup state 
            _onboardingAction = null;
            CleanState();

            var isActionReady = IsAuthenticationActionReady(_loginAction);
            if (isActionReady)
            {
                // No need to stop if already logged in
                Log.Debug("LoginAction is in good state.");
                return InitializeStatusCode.Initialized;
            }

            // If service is connected, logout from EvsaTix
            _configurationManager.RemoveCredentials();
            if (RequestLogout())
            {
                Log.Warn("Service is connected but not from the requested user.");
                // With the action gone, IsInitialized keeps returning Initializing until
                // ConsumerActionsUpdated stores a new one.
                _loginAction = null;
            }
            else
            {
                // Make sure service has called ConsumerActionsUpdated by reloading config
                // If no action exists a new will exist when one is ready.
                Log.Info("Reloading service to get a login action.");
                Reload();
            }
            return InitializeStatusCode.Initializing;
        }

        public InitializeStatusCode IsInitialized()
        {
            // Both conditions must hold. For example, a service that is still connected just after
            // a logout reports Initializing even with a ready action.
            return _actionCenter.ConnectionStatus.IsDisconnected() && IsAuthenticationActionReady(_loginAction)
                ? InitializeStatusCode.Initialized
                : InitializeStatusCode.Initializing;
        }

        private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser)
        {
            var requestedUser = WindowsUser.CreateUserString(username, domain);
            // The service must be logged in. The names may differ only in case under
            // current-culture rules, so "CORP\JDOE" matches "corp\jdoe".
            if (!_actionCenter.ConnectionStatus.IsLoggedIn() ||
                !string.Equals(requestedUser, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            Log.Info($"Service is already logged in for user '{requestedUser}', no need to reinitialize.");
            return true;
        }

        /// <summary>
        /// Returns false without storing anything unless a ready authentication action exists.
        /// Otherwise the credentials are stored and SetConfigRenewed resubmits the action.
        /// </summary>
        public bool Login(Credentials credentials)
        {
            Log.Debug($"Doing login with '{credentials}'");
            if (!IsAuthenticationActionReady(_loginAction))
            {
                Log.Warn("Can't login, no action exists.");
                return false;
            }

            Log.Info($"Request to login for user '{credentials.Username}'");
            _configurationManager.StoreCredentials(credentials);
            SetConfigRenewed();
            return true;
        }

        /// <summary>
        /// Returns false and does nothing when already disconnected. Initialize uses a true result
        /// to drop the stored action.
        /// </summary>
        public bool RequestLogout()
        {
            if (_actionCenter.ConnectionStatus.IsDisconnected())
            {
                return false;
            }

            Log.Info("Logging out PLAP service.");
            _loginOnGoing = false;
            _actionCenter.Logout(null, true);
            return true;
        }

        /// <summary>
        /// Only the two partial-connection states get descriptive text. Every other status is
        /// reported by its enum name.
        /// </summary>
        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.ConnectedPartial:
                    return "Connected to some gateways but not all.";
                case ConnectionStatus.ConnectedNone:
                    return "Connected to 0 gateways.";

                default:
                    return status.ToString();
            }
        }

        public LoginContract GetPlapLoginContract()
        {
            LoginContract loginContract;
            // The onboarding contract is used only for a non-push onboarding action that has no
            // pin submitted yet. Every other case falls through to the regular contract.
            if (_onboardingAction is { Push: false } && !_onboarding)
            {
                loginContract = GetOnboardingLoginContract();
            }
            else
            {
                loginContract = GetLoginContract();
            }
            Log.Debug($"Current login status '{loginContract.Status}'");
            // Applied after either branch, so even an OnboardingRequired contract can carry an
            // error. "Unsupported provider" becomes "Unsupported provider.", and no error gives
            // null.
            loginContract.Error = _lastError?.ErrorMessage != null ? _lastError?.ErrorMessage + "." : null;
            return loginContract;
        }

        private LoginContract GetOnboardingLoginContract()
        {
            Log.Debug("OnboardingAction found");
            var loginContract = new LoginContract
            {
                Status = LoginState.OnboardingRequired.ToString(),
                OnboardingSecret = _onboardingAction.Secret,
                OnboardingMessage = _onboardingAction.Message
            };
            // The image is attached only when a barcode is present. Otherwise OnboardingImage
            // stays null.
            if (!string.IsNullOrEmpty(_onboardingAction.Barcode))
            {
                loginContract.OnboardingImage = ConvertToBitmap(_onboardingAction.Barcode);
            }
            return loginContract;
        }

        /// <summary>
        /// Checks run in priority order: ConnectedAll gives Success even if an error is stored,
        /// then a stored error, then an ongoing login gives Waiting, and otherwise Stopped. An
        /// error of type ErrorCode.Success matches no case and leaves the state at Success.
        /// </summary>
        private LoginContract GetLoginContract()
        {
            var loginState = LoginState.Success;
            var waitingMessage = "";
            if (_actionCenter.ConnectionStatus == ConnectionStatus.ConnectedAll)
            {
                Log.Debug("Service is connected");
                loginState = LoginState.Success;
            }
            else if (_lastError != null)
            {
                switch (_lastError.ErrorType)
                {
                    case ErrorCode.Generic:
                        Log.Info($"There are errors '{_lastError.ErrorMessage}'.");
                        loginState = LoginState.Error;
                        break;

                    case ErrorCode.Onboarding:
                        Log.Info($"PLAP tried logging in using unsupported on-boarding '{_lastError.ErrorMessage}'");
                        loginState = LoginState.ErrorOnboarding;
                        break;
                }
            }
            else if (_loginOnGoing)
            {
                Log.Debug("Waiting for service to handle request!");
                loginState = LoginState.Waiting;
                // A push onboarding shows the action's own message, or the default push text when
                // that message is null.
                if (_onboardingAction is { WaitingPush: true })
                {
                    Log.Debug("Waiting for push onboarding");
                    waitingMessage = _onboardingAction.Message ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
                }
                else
                {
                    // Logged in but not ConnectedAll gets the connecting text. Not logged in gets
                    // the signing-in text.
                    waitingMessage = _actionCenter.ConnectionStatus.IsLoggedIn()
                        ? "Connecting to EvsaTix SDP"
                        : "Signing into EvsaTix SDP";
                }
            }
            else
            {
                Log.Error("Service stopped unexpectedly.");
                loginState = LoginState.Stopped;
            }
            return new LoginContract
            {
                Status = loginState.ToString(),
                WaitingMessage = waitingMessage
            };
        }

        /// <summary>
        /// Returns false when no onboarding action is stored. CleanState clears any earlier error,
        /// and _onboarding keeps the onboarding contract from being shown again while the pin is
        /// processed.
        /// </summary>
        public bool Onboard(string pin)
        {
            if (_onboardingAction == null)
            {
                return false;
            }

            Log.Info("Submitting onboarding pin.");
            CleanState();

            _onboarding = true;
            _loginOnGoing = true;

            _onboardingAction.Otp = pin;
            _onboardingAction.Submit();
            return true;
        }

        private void ConsumerActionsUpdated()
        {
            var loginAction = GetLoginAction();
            // An empty pending list keeps the previously stored action instead of clearing it.
            if (loginAction == null)
            {
                return;
            }

            Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");

            _loginAction = loginAction;
            HandleLoginAction(loginAction);
        }

        private ILoginAction GetLoginAction()
        {
            var consumerActions = _actionCenter.GetPendingConsumerActions();
            if (consumerActions == null || consumerActions.Count == 0)
            {
                return null;
            }
            // Only the first pending action is considered. If it is not an ILoginAction, the cast
            // yields null and the result is treated as no action.
            return consumerActions.First() as ILoginAction;
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // Steps run in order: ignore while authenticating or after Dispose, record errors,
            // store an onboarding action and wait for Onboard, leave a ready authentication action
            // alone, and otherwise respond.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Trace("Service is authenticating or should be disposed");
                return;
            }

            var errors = GetErrors(loginAction);
            // A null list from GetErrors makes this comparison false, so the action is treated as
            // error-free.
            if (errors?.Count > 0)
            {
                Log.Trace("Login action contained errors");
                // Messages are joined with spaces, so ["Bad password", "Try again"] becomes "Bad
                // password Try again", which GetPlapLoginContract then reports with a trailing
                // period.
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, string.Join(" ", errors));
                _loginOnGoing = false;
                return;
            }

            if (loginAction is OnBoardingOtpAction onboardingAction)
            {
                Log.Debug("Got onboarding action");
                _onboardingAction = onboardingAction;
                return;
            }

            if (IsAuthenticationActionReady(loginAction))
            {
                Log.Debug("Got authentication action");
                // No need to answer this since service has started authentication with empty(none) login answers
                // and credentials read from store
                return;
            }

            RespondToAction(loginAction);
        }

        /// <summary>
        /// A successful response returns at once. Either unsupported-provider exception records its
        /// error, ends the ongoing login and cancels the action. Any other exception propagates to
        /// the caller.
        /// </summary>
        private void RespondToAction(ILoginAction loginAction)
        {
            Log.Debug("Responding to action.");
            try
            {
                loginAction.ServiceResponse(_configurationManager);
                return;
            }
            catch (OnboardingProviderNotSupportedException)
            {
                Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
            }
            catch (ProviderNotSupportedException)
            {
                Log.Warn("Unsupported provider selected.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
            }

            _loginOnGoing = false;
            loginAction.Cancel();
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            var errorMessages = loginAction.GetErrorMessages();
            // Keeps only the entries that ErrorMessage.HasError accepts. A null message collection
            // gives null rather than an empty list.
            return errorMessages?.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
        }
    }
}
