namespace Shared.Client.Logic.Components.ClientApps.Interaction {
    using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
    using Shared.Client.Logic.Components.ClientApps.Interfaces;
    using Shared.Client.Logic.Components.ClientApps.Store;
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Exceptions;
    using Shared.Debug;

    /// <summary>
    /// Logic and Handling for the App interaction.
    /// </summary>
    public class AppInteractionHandler : IUserActionEndListener {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;
        private AppInteraction _existingAppInteraction;
        private bool _processNextInteraction;

        public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher) {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        /// <summary>
        /// Called when a App Shortcut is pressed in the List.
        /// </summary>
        /// <param name="id">Identifier for the App in the Client App Store.</param>
        public void HandleAppPressed(string id) {
            Log.Info($"Starting the process for App Shortcut '{id}'.");
            // Only one interaction runs at a time, so a new press discards the previous one first.
            if (_existingAppInteraction != null) { DisposeAppInteraction(); }

            if (!_clientAppStore.StoredAppExists(id)) {
                // This exception reaches the caller. Later MissingIdExceptions are caught and
                // logged in NextUserActionInteraction.
                throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
            }

            var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
            var clientApp = clientAppStoreFetcher.GetClientApp();

            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, clientApp.DisplayName);
            NextUserActionInteraction();
        }

        /// <summary>
        /// Usually is fired when the Pop-Up is closed. 
        /// </summary>
        public void HandleAppCanceled() {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        /// <summary>
        /// Continues with the next user action once the previous one has finished.
        /// </summary>
        /// <seealso cref="UserActionFinished"/>
        public void SynchronizeInteractions() {
            // UserActionFinished only sets this flag, so the next remedy starts on this call
            // rather than inside the end callback.
            if (!_processNextInteraction) { return; }

            _processNextInteraction = false;
            NextUserActionInteraction();
        }

        /// <summary>
        /// Creates the next available user interaction or finishes the AppInteraction process.
        /// </summary>
        private void NextUserActionInteraction() {
            if (_existingAppInteraction == null) {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try {
                if (_existingAppInteraction.InteractionsExists()) {
                    _existingAppInteraction.PrepareNextInteraction(this);
                    // Returns without disposing so the interaction stays alive until its user
                    // action ends.
                    return;
                }

                // AppInteractionFinished disposes the interaction itself, so the dispose below
                // then finds null.
                AppInteractionFinished();
            } catch (MissingIdException ex) {
                Log.Warn($"Failed to prepare user interaction on app with message '{ex.Message}'");
            }

            // Reached after completion or a MissingIdException, so the interaction is always
            // discarded here.
            DisposeAppInteraction();
        }

        /// <summary>
        /// Informs interface that as user action has finished.
        /// </summary>
        public void UserActionFinished() {
            // Only sets a flag; the next step runs in SynchronizeInteractions.
            _processNextInteraction = true;
        }

        /// <summary>
        /// After all remedies are finished and the interaction is not blocked then the App is started.
        /// </summary>
        private void AppInteractionFinished() {
            // The URI is read before the blocked check so the log below can include it.
            var appUri = _existingAppInteraction.GetAppUri();
            var appDisplayName = _existingAppInteraction.GetAppDisplayName();

            if (!_existingAppInteraction.InteractionBlocked()) {
                try {
                    _appLauncher.Launch(appUri, appDisplayName);
                } catch (ErrorMessageException e) {
                    // A launch failure is logged, not rethrown, and the interaction is still
                    // disposed.
                    Log.Error($"App {appUri} crashed unexpectedly. {e.Message}");
                }
            } else {
                Log.Info($"AppShortcut URL was prevented from opening. {appUri}");
            }

            DisposeAppInteraction();
        }

        /// <summary>
        /// Disposes the App interaction.
        /// </summary>
        private void DisposeAppInteraction() {
            // Clearing the flag stops a pending finish from advancing a later interaction created
            // by another press.
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
