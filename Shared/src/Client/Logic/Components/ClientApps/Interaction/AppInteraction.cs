namespace Shared.Client.Logic.Components.ClientApps.Interaction {
    using Shared.Client.Logic.Components.ClientApps.Interfaces;
    using Shared.Client.Logic.Components.ClientApps.Remedies;
    using Shared.Client.Logic.Components.ClientApps.Store;
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Components.UserAction.Types;
    using Shared.Debug;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Handling the structure for the App interaction.
    /// </summary>
    public class AppInteraction : IDisposable {
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
        /// <summary>
        /// Keyed by action identifier. It holds the remedies already offered, so each remedy is
        /// shown at most once in this interaction.
        /// </summary>
        private readonly Dictionary<string, bool> _usedRemedies;
        private readonly string _displayName;

        public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName) {
            _userActionInteractionProvider = userActionInteractionProvider;
            _clientAppStoreFetcher = clientAppStoreFetcher;
            _usedRemedies = new Dictionary<string, bool>();
            _displayName = displayName;
        }

        /// <summary>
        /// Removes an existing User interaction.
        /// </summary>
        public void Dispose() {
            // Removes any user interaction the provider still holds for this app.
            _userActionInteractionProvider.TryRemoveExisting();
        }

        public string GetAppUri() {
            return _clientAppStoreFetcher.GetClientApp().Data.Uri;
        }

        public string GetAppDisplayName() {
            return _clientAppStoreFetcher.GetClientApp().DisplayName;
        }

        /// <summary>
        /// Checks if there are interactions for the User in the Remedies.
        /// </summary>
        public bool InteractionsExists() {
            // Becomes false once every active remedy has been offered.
            return GetAvailableUserActions().Any();
        }

        /// <summary>
        /// Checks the State of the AppInteraction.
        /// </summary>
        /// <returns>True if the App is blocked</returns>
        public bool InteractionBlocked() {
            return _clientAppStoreFetcher.GetClientApp().IsBlocked();
        }

        /// <summary>
        /// Sets up the next User interaction with the next Remedy available.
        /// </summary>
        /// <param name="userActionEndListener">Listener for the finished event of the User interaction.</param>
        public void PrepareNextInteraction(IUserActionEndListener userActionEndListener) {
           // First() throws on an empty sequence, so check InteractionsExists beforehand.
           var remedies = GetAvailableUserActions();
           var clientAppRemedy = remedies.First();

           SetupUserActionAppInteraction(clientAppRemedy, userActionEndListener);
        }

        private void SetupUserActionAppInteraction(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener) {
            Log.Info($"Triggering Remedy Action {clientAppRemedy.Type} for the App Shortcut.");
            var remedyConsumable = RemedyCreation.CreateConsumable(clientAppRemedy);
            // Remedies are always shown fullscreen under the display name captured at
            // construction.
            _userActionInteractionProvider.CreateUserInteraction(remedyConsumable, userActionEndListener, new ConsumableProperties { ShowFullscreen = true, DisplayName = _displayName });
            // The remedy is marked after the interaction is created, so it stays available if
            // creation throws. Add throws if the identifier is already present.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
        }

        private IEnumerable<ClientAppRemedy> GetAvailableUserActions() {
            // ToList takes a snapshot of the remedies that are active and not yet used at the time
            // of the call.
            return _clientAppStoreFetcher.GetClientApp().Remedies.Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier)).ToList();
        }
    }
}
