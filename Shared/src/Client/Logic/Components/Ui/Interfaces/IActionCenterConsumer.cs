using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public interface IActionCenterConsumer {
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event ConnectionStatusDelegate OnConnectionStatus;
        event SitesUpdatedDelegate OnSitesUpdated;
        event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        event AppSettingsUpdatedDelegate OnSettingsUpdated;
        event SendCurrentStateDelegate OnSendCurrentState;
        event AppShortcutsDelegate OnAppShortcutsUpdated;

        BiDirectionalDictionary<IUserAction> UserActionToId { get; }
        ConnectionStatus ConnectionStatus { get; }
        AppSettings AppSettings { get; }
        List<Site> Sites { get; }
        SessionDetailsContract SessionDetails { get; }
        AppShortcutStore AppShortcutStore { get; }

        List<IAction> GetPendingConsumerActions();
        void RequestNewInput(IAction action);
        void RemoveRequest(IAction action, bool silent = false);
        void SetDisplayName(string displayName);
        void SetAutoStart(bool autoStart);
        void SetAutoSaml(bool autoSaml);
        void SetLocale(string locale);
        void AppTriggered(string id);
        void AppCanceled();
        void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true);
        void Shutdown();
        void ClearProfile();
        void Ready(ReadyParams readyParams);
    }
}
