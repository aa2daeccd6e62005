using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Settings of the service, kept in its keychain; credentials go through its secure storage.
    /// </summary>
    public class ServiceSettingsManager : ISettingsManager, IConfiguratorManager
    {
        internal const string SettingPrefix = "setting:";

        private readonly SecureStorage _secureStorage;
        private readonly Keychain _keychain;

        public ServiceSettingsManager(SecureStorage secureStorage, Keychain keychain)
        {
            _secureStorage = secureStorage;
            _keychain = keychain;
        }

        public TimeoutSettings TimeoutSettings { get; } = new TimeoutSettings();

        /// <summary>False while the service acts for the signed-in PLAP user.</summary>
        public bool IsService { get; set; } = true;

        public string ManagedAppConfig
        {
            get => Read(nameof(ManagedAppConfig));
            set => Write(nameof(ManagedAppConfig), value);
        }

        public Uri ControllerUrl
        {
            get => Uri.TryCreate(Read(nameof(ControllerUrl)), UriKind.Absolute, out var uri) ? uri : null;
            set => Write(nameof(ControllerUrl), value?.ToString());
        }

        public bool AutoStart
        {
            get => Read(nameof(AutoStart)) != bool.FalseString;
            set => Write(nameof(AutoStart), value.ToString());
        }

        public bool AutoSaml
        {
            get => Read(nameof(AutoSaml)) == bool.TrueString;
            set => Write(nameof(AutoSaml), value.ToString());
        }

        public bool HasPendingVersionUpdate
        {
            get => Read(nameof(HasPendingVersionUpdate)) == bool.TrueString;
            set => Write(nameof(HasPendingVersionUpdate), value.ToString());
        }

        public string PreferredAuthenticationCertificateName
        {
            get => Read(nameof(PreferredAuthenticationCertificateName));
            set => Write(nameof(PreferredAuthenticationCertificateName), value);
        }

        public Credentials GetCredentials()
        {
            return _secureStorage.FetchCredentials();
        }

        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreCredentials(credentials);
        }

        public void RemoveCredentials()
        {
            _secureStorage.RemoveCredentials();
        }

        public void Wipe()
        {
            Log.Info("Wiping service settings.");
            _keychain.FindKeys(SettingPrefix).ForEach(_keychain.Remove);
        }

        private string Read(string name)
        {
            return _keychain.Fetch(SettingPrefix + name);
        }

        private void Write(string name, string value)
        {
            if (value == null)
            {
                _keychain.Remove(SettingPrefix + name);
            }
            else
            {
                _keychain.Store(SettingPrefix + name, value);
            }
        }
    }
}
