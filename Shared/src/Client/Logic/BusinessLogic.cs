/*
 * Runs the client's main loop as a state machine. Start calls Process on each tick; Process first
 * applies any state queued by an event handler, then runs the current state object's step, then
 * sleeps. The event handlers here do not switch state themselves. They only set _queuedState, so
 * every requested transition happens on the loop thread at the start of the next tick. Each
 * transition goes through InternalState.DoTransition, which calls DiscardState for the old state
 * and PrepareState for the new one, so the sub-logics are created and released in step with the
 * states. ProcessSetup, ProcessLoggingIn and ProcessDisconnecting move the client through Setup,
 * LoggingIn, LoggedIn, Disconnecting and back to Setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Result of GetConnectedSites, derived from how many of the sites logic's sites report
        /// Connected.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None = 0,
            Partially,
            All
        }

        private Components.Controller.ControllerLogic _controllerLogic;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        /// <summary>
        /// Site list last handed to the action center. UpdateAvailableSites compares against it so
        /// that an unchanged list is not pushed again.
        /// </summary>
        private List<Site> _currentSites = new List<Site>();

        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly SetupLogic _setupLogic;
        private readonly bool _isPlap;

        /// <summary>
        /// The lifetimes of these sub-logics follow the states. Login logic exists only while
        /// LoggingIn. The others are created on entering LoggedIn. Controller, user action and idle
        /// logic are released on leaving LoggedIn, while the VPN driver, site status provider,
        /// sites and client apps live on until Disconnecting is left.
        /// </summary>
        private Components.Login.LoginLogic _loginLogic;
        private Components.VpnDriver.VpnDriverLogic _vpnDriverLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Loop condition for Start. It is cleared by Shutdown or the shutdown event, and
        /// ProcessSetup and ProcessLoggingIn check it so that no new state is entered once shutdown
        /// has begun.
        /// </summary>
        private bool _keepRunning = true;
        /// <summary>
        /// Passed to the login logic factory when LoggingIn is prepared. It is set by the ready
        /// event and cleared on logout, on setup updates, and when starting without waiting for
        /// ready.
        /// </summary>
        private bool _shouldAutoLogin;
        /// <summary>
        /// Milliseconds slept between loop ticks, taken from the logic timeout setting.
        /// </summary>
        private readonly int _processLoopWait;
        /// <summary>
        /// Once true, entitlement token updates no longer start a client update.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Set by a logout request. ProcessDisconnecting uses it to decide whether to remove the
        /// certificate, credentials and remember-me, and the login logic receives it on each step.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus. The next Process call pushes the status once and clears
        /// it.
        /// </summary>
        private bool _updateConnectionStatus;

        /// <summary>
        /// _internalState is the active state. _queuedState is the pending request, applied and
        /// cleared at the start of the next tick; a newer request overwrites one not yet applied.
        /// </summary>
        private IInternalState _internalState;
        private IInternalState _queuedState;
        /// <summary>
        /// Error from the last logout. It is handed to the login logic on the next ProcessLoggingIn
        /// step and then cleared, so it is passed only once.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;

        /// <summary>
        /// Holds the controller URL and identity provider of the selected profile. It is replaced
        /// when LoggingIn is prepared and reset after Disconnecting. Its Consumables collect items
        /// that arrive while no user action logic exists.
        /// </summary>
        private LoginData _loginData;
        private Os _osInformation;

        public BusinessLogic(LoginLogicFactory loginLogicFactory, VpnDriverLogicFactory vpnDriverLogicFactory,
            UserActionLogicFactory userActionLogicFactory, ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory, SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory, ClientAppsFactory clientAppsFactory, SetupLogic setupLogic,
            AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic, ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider, ICertificateProvider certificateProvider,
            bool waitForReady = true, bool isPlap = false)
        {
            _loginLogicFactory = loginLogicFactory;
            _vpnDriverLogicFactory = vpnDriverLogicFactory;
            _userActionLogicFactory = userActionLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _clientAppsFactory = clientAppsFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;

            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;

            // A starting state is needed so the transition below has something to transition from.
            _internalState = new IdleState(this);
            _loginData = new LoginData();
            _osInformation = appConfig.SystemInformationProvider.OsInformation;
            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            _setupLogic = setupLogic;
            _isPlap = isPlap;

            // Hands the setup logic to the action center.
            _actionCenterProvider.SetupLogic = _setupLogic;

            // Dispose removes the action center and update subscriptions made here.
            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;
            tokenProvider.OnClaimsTokenUpdated += TokenProviderClaimsTokenUpdated;
            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;

            // Publishes the initial app settings, built from the stored setup and the settings
            // manager's AutoStart and AutoSaml flags.
            actionCenterProvider.AppSettings = new AppSettings(_setupLogic.RetrieveSetup())
            {
                AutoStart = _settingsManager.AutoStart, AutoSaml = _settingsManager.AutoSaml,
                ClientType = actionCenterProvider.ClientType
            };

            _setupLogic.OnSetupWillBeUpdated += SetupWillBeUpdated;

            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;

            // With waitForReady, the target is IdleState, which IdleState.IsValidTransition
            // rejects, so the logic stays idle until HandleOnReady queues Setup. Without it, Idle
            // to Setup is accepted and PrepareState(SetupState) runs immediately.
            IInternalState newState;
            if (waitForReady)
            {
                newState = new IdleState(this);
            }
            else
            {
                newState = new SetupState(this);
                _shouldAutoLogin = false;
            }

            UpdateInternalState(newState);
        }

        private void SetupWillBeUpdated()
        {
            // also in setup: its running setup may already be taking the dropped profile to the login
            _queuedState = new SetupState(this);

            _shouldAutoLogin = false;
        }

        /// <summary>
        /// Only acts while LoggedIn, because only then does a user action logic exist to consume
        /// the items.
        /// </summary>
        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            if (_internalState is LoggedInState == false)
            {
                return;
            }

            var consumables = new List<IConsumable>();
            
            if (string.IsNullOrEmpty(authorizationData.MessageOfTheDay) == false)
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            // When there is no message of the day, an empty list is passed.
            _userActionLifeCycleLogic.Consume(consumables);
        }

        /// <summary>
        /// Null data is ignored. Otherwise the message of the day is forwarded, and ringfence rules
        /// and site entitlements are published before the update URL is checked, so they are
        /// updated even when no client update is offered.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);

            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.SiteEntitlements = authorizationData.SiteEntitlements;

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");

            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        private void TokenProviderClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            // Reads the session details, sets the username (null when the token is null) and
            // assigns the object back through the setter.
            var newSession = _actionCenterProvider.SessionDetails;

            newSession.Username = claimsToken?.Info.Username;

            _actionCenterProvider.SessionDetails = newSession;
        }

        /// <summary>
        /// _disposing is set first so that a token update arriving during teardown does not start a
        /// client update. Shutdown then ends the loop after its current tick.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _logoutErrorMessage = null;

            _vpnDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();

            Shutdown();

            _actionCenterProvider.OnShutdown -= HandleOnShutdown;
            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            _actionCenterProvider.OnWipeData -= HandleOnWipeData;
            _actionCenterProvider.OnSettingsUpdated -= HandleOnSettingsUpdate;
            _actionCenterProvider.OnLocaleInvoked -= HandleOnLocaleInvoked;
            _actionCenterProvider.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            _actionCenterProvider.OnCleanUpState -= ActionCenterProviderOnCleanUpState;
            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Resets everything tied to the signed-in session: it publishes the emptied site list,
        /// cleans up tokens, publishes empty entitlements and ringfence rules, and unpauses the
        /// platform tools.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");

            _shouldAutoLogin = false;
            _currentSites.Clear();
            _actionCenterProvider.Sites = _currentSites;
            _tokenProvider.CleanUp();
            _actionCenterProvider.SiteEntitlements = new List<SiteEntitlements>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            _platformTools.Pause = false;

            Log.Info("Logout done.");
        }

        /// <summary>
        /// Stops the loop after the current tick and disposes the login logic.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until _keepRunning is cleared. Each tick passes the time since
        /// start into Process.
        /// </summary>
        public void Start()
        {
            Log.Info($"Process starting.");
            Log.Info($"ApplicationVersion: {ApplicationVersion.Current()?.Version}");
            Log.Info($"OSInformation: {_osInformation.Name} {_osInformation.Version}");
            Log.Info($"RuntimeVersion:  {Environment.Version}");

            while (_keepRunning)
            {
                var currentTime = Time.GetTimeInSecondsSinceStart();
                Process(currentTime);
                System.Threading.Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// Folds the three statuses starting from Idle. The accumulator stays Idle only while every
        /// status is Idle, and once it becomes Working it stays Working. For example, Idle,
        /// Working, Idle gives Working. All three sub-logics must exist, which holds from entering
        /// LoggedIn until Disconnecting is left.
        /// </summary>
        public LogicStatus Status =>
        new LogicStatus[] { _vpnDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status }.Aggregate(LogicStatus.Idle,
            (acc, status) =>
                new LogicStatus[] { acc, status }.All(s => s == LogicStatus.Idle) ? LogicStatus.Idle : LogicStatus.Working);

        private void Process(Time currentTime)
        {
            // Queued requests are applied first so the step below runs in the state they asked
            // for.
            UpdateToQueuedState();
            _internalState.Process(currentTime);

            if (_updateConnectionStatus == false)
            {
                return;
            }

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Called by DoTransition after the old state has been discarded, while _internalState
        /// still refers to that old state.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            // Sends the current state when entering Setup with no setup created and no migration
            // pending.
            if (internalState is SetupState && _actionCenterProvider.AppSettings.Setup.Created == false &&
                              _setupLogic.WillMigrate == false)
            {
                _actionCenterProvider.SendCurrentState();
            }

            if (internalState is LoggingInState)
            {
                // The controller URL and identity provider are null when no profile is selected.
                _loginData = new LoginData
                {
                    ControllerUrl = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.ControllerUrl,
                    IdentityProvider = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.IdentityProvider,
                };

                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, _isPlap);
            }

            if (internalState is LoggedInState)
            {
                // Creation order matters. The site status provider comes first because the VPN
                // driver and sites logic take it, and the user action logic comes before sites,
                // client apps and controller, which take it too.
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);

                _vpnDriverLogic = _vpnDriverLogicFactory.Create(_siteStatusProvider);
                _vpnDriverLogic.OnVpnDriverSettingsChanged += HandleOnSessionDetailsChanged;

                _userActionLifeCycleLogic = _userActionLogicFactory.Create(_loginData.IdentityProvider);
                // Delivers consumables collected while no user action logic existed, such as
                // update results from HandleUpdateStateChanged.
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);

                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _userActionLifeCycleLogic);
                _clientAppLogic = _clientAppsFactory.Create(_sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_actionCenterProvider.SiteEntitlements);

                _controllerLogic = _controllerLogicFactory.Create(_loginData, _userActionLifeCycleLogic);
                _controllerLogic.OnLogout += HandleOnLogout;

                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;

                // The site config update runs last, after every consumer of the provider exists.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        /// <summary>
        /// Keeps at most one update consumable pending. Earlier ones are removed from the login
        /// data. The new one is stored there when no user action logic exists; otherwise it is
        /// consumed directly.
        /// </summary>
        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            var updateConsumable = new UpdateClientConsumable(updateResult);

            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateConsumable);
                return;
            }

            _userActionLifeCycleLogic?.Consume(updateConsumable);
        }

        /// <summary>
        /// Copies the connected flag and both IP addresses into the session details, then writes
        /// them back.
        /// </summary>
        private void HandleOnSessionDetailsChanged(App.Connection.LiveApps.Empower.Outgoing.Contracts.SessionDetailsContract vpnSessionDetails)
        {
            var updated = _actionCenterProvider.SessionDetails;
            updated.Connected = vpnSessionDetails.Connected;
            updated.Ip4 = vpnSessionDetails.Ip4;
            updated.Ip6 = vpnSessionDetails.Ip6;
            _actionCenterProvider.SessionDetails = updated;
        }

        /// <summary>
        /// Leaving LoggingIn ends the login logic. Leaving LoggedIn releases the controller, user
        /// action and idle logic. Leaving Disconnecting releases the VPN driver, site status
        /// provider, sites and client apps, and resets the login data.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");

            if (internalState is LoggingInState)
            {
                _loginLogic?.Dispose(); // its login action ends with it
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                _vpnDriverLogic.OnVpnDriverSettingsChanged -= HandleOnSessionDetailsChanged;
                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;

                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;

                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.Dispose();
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;

                _loginData = new LoginData();
            }
        }

        /// <summary>
        /// Does nothing while the platform reports it should not run. The VPN driver step comes
        /// before site synchronization so that sites are matched against the provider's current
        /// list, and the sites are published last.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (_platformTools.ShouldIBeRunning == false)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);

            ProcessVpnDriver(currentTime);

            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        public void ProcessSetup(Time currentTime)
        {
            // Moves to LoggingIn only after setup reports success and no shutdown is pending.
            var setupSucceeded = _setupLogic.Process(currentTime);
            if (setupSucceeded == false || _keepRunning == false)
            {
                return;
            }

            UpdateInternalState(new LoggingInState(this));
        }

        internal void ProcessLoggingIn(Time currentTime)
        {
            // The pending logout error and the remove-credentials flag go to the login logic. The
            // error is cleared right after, whatever the result.
            var loginSucceeded = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout);
            _logoutErrorMessage = null;

            if (loginSucceeded == false || _keepRunning == false)
            {
                return;
            }

            // The UI notification is held back here. One driver step and one full sub-logic step
            // run first, so the driver steps twice in this tick, and only then is the new status
            // sent.
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout),
                false);

            ProcessVpnDriver(currentTime);
            ProcessSubLogic(currentTime);

            NotifyNewState(_internalState);
        }

        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            // Must run before the transition below, because DiscardState for Disconnecting resets
            // _loginData, whose controller URL ClearLoginSettings needs.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _actionCenterProvider.AppSettings.Setup.ClearRememberMe();
            }

            Logout();
            UpdateInternalState(new SetupState(this));
            _actionCenterProvider.CleanUp();
            _actionCenterProvider.SendCurrentState();

            Log.Debug($"Disconnect complete, internalstate '{_internalState}'");
        }

        /// <summary>
        /// An incompatible driver is only logged and the loop continues. A malfunction queues a
        /// logout that keeps credentials and carries the error text to the next login step. Any
        /// other exception propagates.
        /// </summary>
        public void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException tuntapIncompatible)
            {
                Log.Error($"Incompatible TUN driver detected. Details: {tuntapIncompatible.Message}");
            }
            catch (VpnDriverMalfunctionException tunTapMalfunction)
            {
                Log.Error($"Error in TUN driver. Error: {tunTapMalfunction.Message}");
                HandleOnLogout(false, new ErrorMessage(tunTapMalfunction.Message));
            }
        }

        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}']");

            // The action center is cleaned up before the transition into Disconnecting.
            if (_queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            UpdateInternalState(_queuedState);
            // Cleared even when the transition was rejected, so a rejected request is not retried.
            _queuedState = null;
        }

        /// <summary>
        /// The auto-login flag is stored in every case. From Idle, Setup is queued; from any other
        /// state, the action center only gets the current state again.
        /// </summary>
        private void HandleOnReady(ReadyParams readyParams)
        {
            _shouldAutoLogin = readyParams.AutoLogin;

            if (_internalState is IdleState)
            {
                _queuedState = new SetupState(this);
                return;
            }

            _actionCenterProvider.SendCurrentState();
        }

        /// <summary>
        /// Drops a pending transition that has not yet been applied.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _queuedState = null;
        }

        /// <summary>
        /// Shared by the action center, the controller, the idle timer and VPN driver failures. The
        /// flag and error are kept for ProcessDisconnecting and the next login step.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _logoutErrorMessage = errorMessage;
        }

        /// <summary>
        /// Same effect as Shutdown, triggered by the action center.
        /// </summary>
        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Only sets a flag; the status is pushed from the loop thread on the next tick.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            // DoTransition validates the target and runs discard and prepare before _internalState
            // changes. A rejected target leaves the state unchanged and sends no notification.
            var success = _internalState.DoTransition(newState);
            if (success == false)
            {
                return;
            }

            Log.Debug($"NewLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (updateUi == false)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// A failure while pushing the status is swallowed, so it cannot interrupt the loop or a
        /// transition already made.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            try
            {
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// An empty list gives None, since zero sites are connected. For example, 1 of 3 connected
        /// gives Partially, and 3 of 3 gives All.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var sites = _sitesLogic.GetSites();
            var connectedNumber = sites.Count(site => site.Connected);

            if (connectedNumber == 0)
            {
                return ConnectedSitesStatus.None;
            }

            if (connectedNumber != sites.Count)
            {
                return ConnectedSitesStatus.Partially;
            }

            return ConnectedSitesStatus.All;
        }

        /// <summary>
        /// Fills each site's short name, description and entitlement count from the entitlement
        /// token with the site's name. Without a token, they become null, null and 0. The list is
        /// pushed only when it differs from the last one, but it is stored either way.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites();
            sites.ForEach(site =>
            {
                var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
                site.ShortName = entitlementToken?.SiteInfo.ShortName;
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });

            if (Site.AreSitesEqual(sites, _currentSites) == false)
            {
                _actionCenterProvider.Sites = sites;
            }

            _currentSites = sites;
        }

        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            // Logs out with a localized warning and keeps the stored credentials.
            var errorMessage = new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle"));
            HandleOnLogout(false, errorMessage);
        }

        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            // Only a failed shortcut launch produces a consumable; successful launches are
            // ignored.
            if (!succeeded)
            {
                _userActionLifeCycleLogic.Consume(new UnsupportedShortcutConsumable(source));
            }
        }
    }
}
