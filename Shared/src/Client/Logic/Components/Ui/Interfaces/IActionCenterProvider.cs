using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Profile;
using Shared.Client.Vpn;
using SiteEntitlements = Shared.Client.Tokens.SiteEntitlements;

namespace Shared.Client.Logic.Components.Ui.Interfaces {
    public interface IActionCenterProvider {
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event AppSettingsUpdatedDelegate OnSettingsUpdated;
        event LocaleInvokedDelegate OnLocaleInvoked;
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        event CleanUpStateDelegate OnCleanUpState;

        SetupLogic SetupLogic { set; }
        AppSettings AppSettings { get; set; }
        ClientType ClientType { get; }
        List<RingfenceRuleContract> RingfenceRules { set; }
        List<SiteEntitlements> SiteEntitlements { get; set; }
        SessionDetailsContract SessionDetails { get; set; }
        List<Site> Sites { set; }
        ConnectionStatus ConnectionStatus { set; }

        void SendCurrentState();
        void CleanUp();
    }
}
