namespace Shared.Client.Logic.Components.ClientApps {
    using Shared.Client.Logic.Components.ClientApps.Interaction;
    using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
    using Shared.Client.Logic.Components.ClientApps.Interfaces;
    using Shared.Client.Logic.Components.ClientApps.Store;
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Components.Sites;
    using Shared.Client.Logic.Components.Ui;
    using Shared.Client.Tokens;
    using Shared.Debug;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Collects the app shortcuts the gateways announce and runs the app interactions the user starts.
    /// </summary>
    public class ClientAppLogic : IDisposable {
        private readonly SitesLogic _sitesLogic;
        private readonly ActionCenter _actionCenter;
        private readonly ClientAppStore _clientAppStore = new ClientAppStore();
        private readonly AppInteractionHandler _appInteractionHandler;
        private readonly ConcurrentQueue<System.Action> _uiEvents = new ConcurrentQueue<System.Action>();
        private List<ClientApps> _currentApps = new List<ClientApps>();
        private HashSet<string> _entitledSites = new HashSet<string>();
        private bool _entitlementsChanged;

        public ClientAppLogic(SitesLogic sitesLogic, ActionCenter actionCenter, IUserActionInteractionProvider userActionInteractionProvider) {
            _sitesLogic = sitesLogic;
            _actionCenter = actionCenter;
            _appInteractionHandler = new AppInteractionHandler(_clientAppStore, userActionInteractionProvider, actionCenter);

            _actionCenter.OnAppTriggered += HandleAppTriggered;
            _actionCenter.OnAppCanceled += HandleAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated += HandleEntitlementTokenUpdated;
        }

        /// <summary>
        /// Shows app shortcuts only for sites the user has entitlements on.
        /// </summary>
        public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements) {
            _entitledSites = new HashSet<string>(siteEntitlements.Where(site => site.Entitlements.Count > 0).Select(site => site.Name));
            _entitlementsChanged = true;
        }

        public void Process() {
            while (_uiEvents.TryDequeue(out var uiEvent)) {
                try {
                    uiEvent();
                } catch (MissingIdException e) {
                    Log.Warn($"App shortcut could not be opened: {e.Message}.");
                }
            }

            UpdateAppShortcuts();
            _appInteractionHandler.SynchronizeInteractions();
        }

        public void Dispose() {
            _actionCenter.OnAppTriggered -= HandleAppTriggered;
            _actionCenter.OnAppCanceled -= HandleAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated -= HandleEntitlementTokenUpdated;
            _appInteractionHandler.HandleAppCanceled();
        }

        private void UpdateAppShortcuts() {
            var apps = _sitesLogic.GetClientAppSources().Select(source => source.ClientApps).Where(clientApps => clientApps != null).ToList();
            if (!_entitlementsChanged && apps.SequenceEqual(_currentApps)) {
                return;
            }

            _entitlementsChanged = false;
            _currentApps = apps;

            var shortcuts = new AppShortcutStore();
            shortcuts.Apps.AddRange(apps.SelectMany(clientApps => clientApps.Apps)
                .Where(app => _entitledSites.Contains(app.SiteName))
                .GroupBy(app => app.Id)
                .Select(app => app.First()));

            _clientAppStore.Store(shortcuts.Apps);
            Log.Info($"{shortcuts.Apps.Count} app shortcuts available.");
            _actionCenter.AppShortcutStore = shortcuts;
        }

        private void HandleAppTriggered(string id) {
            _uiEvents.Enqueue(() => _appInteractionHandler.HandleAppPressed(id));
        }

        private void HandleAppCanceled() {
            _uiEvents.Enqueue(_appInteractionHandler.HandleAppCanceled);
        }

        private void HandleEntitlementTokenUpdated() {
            _uiEvents.Enqueue(() => ParseEntitlementToken(_actionCenter.SiteEntitlements));
        }
    }
}
