using System;
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Profile {
    /// <summary>
    /// The selected profile, read from the stored profile link by <see cref="SetupLogic"/>, and the user's choices for it.
    /// </summary>
    public class Setup {
        private readonly ISettingsManager _settingsManager;

        internal event Action OnStoredProfileChanged;

        internal Setup(ISettingsManager settingsManager) {
            _settingsManager = settingsManager;
        }

        public SetupProfile SelectedProfile { get; internal set; }

        /// <summary>The selected profile is complete: its identity provider was found at the controller.</summary>
        public bool Created => SelectedProfile?.IdentityProvider != null;

        public string DisplayName { get; private set; }

        public bool RememberMe { get; set; }

        /// <summary>Stores a new profile link; it becomes the selected profile.</summary>
        public void SetProfile(string profileLink) {
            var profile = new SetupProfile(new Uri(profileLink));
            Log.Info($"Storing profile link '{profile.Link}'");
            _settingsManager.ControllerUrl = profile.Link;
            OnStoredProfileChanged?.Invoke();
        }

        public void ClearProfile() {
            Log.Info("Removing the profile link.");
            _settingsManager.ControllerUrl = null;
            OnStoredProfileChanged?.Invoke();
        }

        public void ClearRememberMe() => RememberMe = false;

        public void UpdateDisplayName(string displayName) => DisplayName = displayName;
    }
}
