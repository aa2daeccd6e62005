using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Profile {
    /// <summary>
    /// Keeps the profile the stored profile link selects and sets it up at the controller.
    /// </summary>
    public class SetupLogic {
        private readonly ISettingsManager _settingsManager;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly Setup _setup;
        private readonly Timeout _retryTimeout = TimeoutSettings.CreateBackoffTimeout();
        private Uri _link;
        private Exception _setupError;

        public event Action OnSetupWillBeUpdated;
        public event Action OnSetupUpdated;

        // Needs AppConfiguration.SettingsManager (stores the profile link), LogicFactory's ControllerLoginApi and certificate provider (the login's).
        public SetupLogic(ISettingsManager settingsManager, ControllerLoginApi controllerLoginApi, ICertificateProvider certificateProvider) {
            _settingsManager = settingsManager;
            _controllerLoginApi = controllerLoginApi;
            _certificateProvider = certificateProvider;
            _setup = new Setup(settingsManager);
            _setup.OnStoredProfileChanged += () => RetrieveSetup();
        }

        /// <summary>A profile link is stored whose setup has not run yet: no need to ask the user for one.</summary>
        public bool WillMigrate => _setup.SelectedProfile != null && !_setup.Created;

        /// <summary>Reads the stored profile link; onError is told of an invalid link or failed setup.</summary>
        public Setup RetrieveSetup(Action<Exception> onError = null) {
            var link = _settingsManager.ControllerUrl;
            if (!Equals(link, _link)) {
                Log.Info($"Profile link changed to '{link}'");
                OnSetupWillBeUpdated?.Invoke();
                _link = link;
                _setup.SelectedProfile = null;
                _setupError = null;
                _retryTimeout.Reset();
                try {
                    _setup.SelectedProfile = link == null ? null : new SetupProfile(link);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException) {
                    Log.Warn($"Invalid profile link. {e.Message}");
                    _setupError = e;
                }
            }

            if (_setupError != null) onError?.Invoke(_setupError);
            return _setup;
        }

        /// <returns>true when the selected profile is set up and signing in can start</returns>
        public bool Process(Time currentTime) {
            var profile = _setup.SelectedProfile;
            if (profile == null || !_retryTimeout.HasTimedOut(currentTime)) {
                return false;
            }

            _retryTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            try {
                _controllerLoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint,
                    profile.IdentityProviderName, out var identityProvider, out var newCertificate);
                profile.IdentityProvider = identityProvider;
                if (newCertificate != null) _certificateProvider.CaCertificate = newCertificate;
            }
            catch (Exception e) when (e is ErrorMessageException || e is IOException) {
                Log.Warn($"Setup of profile '{profile.ControllerUrl}' failed, will retry. {e.Message}");
                _setupError = e;
                return false;
            }

            Log.Info($"Profile '{profile.ControllerUrl}' is set up with identity provider '{profile.IdentityProviderName}'.");
            _setupError = null;
            _retryTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            OnSetupUpdated?.Invoke();
            return true;
        }
    }
}
