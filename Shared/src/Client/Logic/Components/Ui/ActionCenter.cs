using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Types;
using Shared.Utility.Json;
using Shared.Client.Vpn;
using SiteEntitlements = Shared.Client.Tokens.SiteEntitlements;

namespace Shared.Client.Logic.Components.Ui {
    public class ActionCenter : IActionCenterProvider, IActionCenterConsumer, IAppLauncher {
        private readonly List<IAction> _actions;
        private readonly BiDirectionalDictionary<IUserAction> _userActionToId = new BiDirectionalDictionary<IUserAction>();
        private List<Site> _sites = new List<Site>();
        private List<SiteEntitlements> _siteEntitlements = new List<SiteEntitlements>();
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        private readonly IShortcutHandler _shortcutHandler;
        private SessionDetailsContract _sessionDetails = new SessionDetailsContract();
        private SetupLogic _setupLogic;
        private ConnectionStatus _status;
        private AppShortcutStore _appShortcutStore;
        
        public BiDirectionalDictionary<IUserAction> UserActionToId => _userActionToId;

        public event AppShortcutsDelegate OnAppShortcutsUpdated;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event ConnectionStatusDelegate OnConnectionStatus;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        public event AppSettingsUpdatedDelegate OnSettingsUpdated;
        public event LocaleInvokedDelegate OnLocaleInvoked;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCanceledDelegate OnAppCanceled;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        public AppSettings AppSettings { get; set; }
        public ClientType ClientType { get; }
        
        public SetupLogic SetupLogic {
            get => _setupLogic;
            set {
                if (_setupLogic != null) _setupLogic.OnSetupUpdated -= SendCurrentState;
                _setupLogic = value;
                _setupLogic.OnSetupUpdated += SendCurrentState;
            }
        }
        
        public ConnectionStatus ConnectionStatus {
            get => _status;
            set {
                if (_status == value) return;
                
                Log.Debug($"New connection status '{value}'");
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }
        
        public List<Site> Sites {
            get => _sites;
            set {
                _sites = value;
                NotifyOnSitesUpdated();
            }
        }
        
        public List<SiteEntitlements> SiteEntitlements {
            get => _siteEntitlements; 
            set {
                _siteEntitlements = value;
                NotifyOnEntitlementUpdated();
            }
        }

        public List<RingfenceRuleContract> RingfenceRules {
            get => _ringfenceRules;
            set {
                _ringfenceRules = value;
                NotifyOnEntitlementUpdated();
            }
        }

        public SessionDetailsContract SessionDetails {
            get => _sessionDetails; 
            set {
                _sessionDetails = value;
                NotifyOnSessionDetailsChanged();
            }
        }

        public AppShortcutStore AppShortcutStore {
            get => _appShortcutStore;
            set {
                _appShortcutStore = value;
                OnAppShortcutsUpdated?.Invoke(_appShortcutStore);
            }
        }

        public ActionCenter(IShortcutHandler shortcutHandler, ClientType clientType) {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();

            _shortcutHandler = shortcutHandler;
            ClientType = clientType;
        }
        
        public void SendCurrentState() => OnSendCurrentState?.Invoke();

        public void CleanUp() {
            _sites = new List<Site>();
            foreach (var action in _actions) 
                (action as OtpAction)?.StopTask();
            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void CleanState() {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true) {
            Log.Debug("Logging out");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown() {
            Log.Debug("Shutting down");
            NotifyOnShutdown();
        }

        public void ClearProfile() => AppSettings.Setup.ClearProfile();

        public void WipeData() {
            Log.Debug("Wiping data");
            NotifyOnWipeData();
        }

        public void Ready(ReadyParams readyParams) {
            Log.Trace("Received ready");
            NotifyOnReady(readyParams);
        }

        public void SetAutoStart(bool autoStart) {
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml) {
            AppSettings.AutoSaml = autoSaml;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetDisplayName(string displayName) {
            AppSettings.Setup.UpdateDisplayName(displayName);
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetLocale(string locale) => OnLocaleInvoked?.Invoke(locale);

        public void AppTriggered(string id) => OnAppTriggered?.Invoke(id);

        public void AppCanceled() => OnAppCanceled?.Invoke();

        public List<IAction> GetPendingConsumerActions() {
            Log.Trace("Retrieve pending consumer actions");
            return new List<IAction>(_actions);
        }
        
        public void Launch(string uri, string source) {
            Log.Info($"Launching App with URL '{uri}'");
            
            var success = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, success);
        }

        public void RequestNewInput(IAction action) {
            if (!ActionAlreadyExists(action)) AddAction(action);
            Log.Debug($"Request new input for '{action.PrintClassName()}'");

            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }

        public void RemoveRequest(IAction action, bool silent = false) {
            if (Log.IsDebugEnabled) {
                var methodDisclaimer = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {methodDisclaimer}");
            }

            if (!ActionAlreadyExists(action)) {
                Log.Debug("Action could not be found");
                return;
            }

            try {
                _actions.Remove(action);
            }
            catch (System.ArgumentOutOfRangeException) {
                Log.Warn("Action already removed.");
                return;
            }

            action.Finish();
            if (!silent) NotifyActionUpdated(action);
        }

        private void NotifyActionUpdated(IAction action) {
            if (action != null) NotifyOnPendingConsumerActionsUpdated();
        }

        private void AddAction(IAction action) {
            if (action is IUserAction userAction) {
                _userActionToId.AddObject(userAction, userAction.Id);
            }

            if (action is NewClientUpdateAction) {
                foreach (var previousAction in _actions.FindAll(a => a is NewClientUpdateAction)) {
                    _actions.Remove(previousAction);
                }
            }
             
            _actions.Add(action);
        }

        private bool ActionAlreadyExists(IAction action) => _actions.Contains(action);

        private void NotifyOnShutdown() => OnShutdown?.Invoke();

        private void NotifyOnWipeData() => OnWipeData?.Invoke();

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage) {
            Log.Trace("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        private void NotifyOnReady(ReadyParams readyParams) {
            if (Log.IsDebugEnabled) {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            }
            OnReady?.Invoke(readyParams);
        }

        private void NotifyOnPendingConsumerActionsUpdated() {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status) {
            Log.Trace("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnSitesUpdated() {
            Log.Trace("[NotifyOnServiceUpdated]");
            OnSitesUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated() {
            Log.Trace("[NotifyOnEntitlementUpdated]");
            OnEntitlementTokenUpdated?.Invoke();
        }

        private void NotifyOnSessionDetailsChanged() {
            Log.Trace("[NotifyOnVpnServiceSettingsChanged]");
            OnSessionDetailsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings) {
            Log.Trace("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
    }
}
