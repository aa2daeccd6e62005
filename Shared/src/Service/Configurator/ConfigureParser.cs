using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// Stores the configurator's settings through the configurator manager and describes the stored configuration.
    /// </summary>
    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configuratorManager;
        private readonly Setup _setup;

        public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        public ConfigureResponse GetControllerUrlResponse()
        {
            var controllerUrl = _configuratorManager.ControllerUrl;
            return controllerUrl == null
                ? new ConfigureResponse(false, "No profile link is set.")
                : new ConfigureResponse(true, $"Profile link: {controllerUrl}");
        }

        public ConfigureResponse GetProviderResponse()
        {
            var profile = _setup.SelectedProfile;
            if (profile?.IdentityProvider != null)
            {
                return new ConfigureResponse(true, $"Identity provider: {profile.IdentityProvider.Name}");
            }

            return profile == null
                ? new ConfigureResponse(false, "No identity provider is selected.")
                : new ConfigureResponse(false, $"Identity provider '{profile.IdentityProviderName}' is not set up yet.");
        }

        public List<ConfigurationResult> Configure(ConfigurationContract contract, bool ignoreAuthenticationParameters)
        {
            var results = new List<ConfigurationResult>();
            if (contract.ControllerUrl != null)
            {
                results.Add(SetControllerUrl(contract.ControllerUrl));
            }

            var hasAuthenticationParameters = contract.Username != null || contract.Password != null ||
                                              contract.AuthenticationCertificatePath != null ||
                                              contract.AuthenticationCertificatePassword != null ||
                                              contract.LocalComputerCertificateName != null;
            if (!hasAuthenticationParameters)
            {
                return results;
            }

            if (ignoreAuthenticationParameters)
            {
                results.Add(Result(false, "This service signs in with the Windows logon; authentication parameters are not used."));
                return results;
            }

            if (contract.Username != null || contract.Password != null)
            {
                results.Add(SetCredentials(contract.Username, contract.Password));
            }

            if (contract.AuthenticationCertificatePath != null)
            {
                results.Add(ImportCertificate(contract.AuthenticationCertificatePath, contract.AuthenticationCertificatePassword));
            }
            else if (contract.AuthenticationCertificatePassword != null)
            {
                results.Add(Result(false, "A certificate password needs a p12/pfx file."));
            }

            // Set last: the Local Computer certificate overrides the p12/pfx file
            if (contract.LocalComputerCertificateName != null)
            {
                results.Add(SelectCertificate(contract.LocalComputerCertificateName));
            }

            return results;
        }

        /// <param name="withAuthentication">also describe the stored credentials and certificate</param>
        public List<ConfigureResponse> GetStoredConfig(bool withAuthentication)
        {
            var responses = new List<ConfigureResponse> { GetControllerUrlResponse(), GetProviderResponse() };
            if (!withAuthentication)
            {
                return responses;
            }

            var username = _configuratorManager.GetCredentials()?.Username;
            var certificateName = _configuratorManager.PreferredAuthenticationCertificateName;
            responses.Add(string.IsNullOrEmpty(username)
                ? new ConfigureResponse(false, "No credentials are set.")
                : new ConfigureResponse(true, $"Username: {username}"));
            responses.Add(certificateName == null
                ? new ConfigureResponse(false, "No authentication certificate is set.")
                : new ConfigureResponse(true, $"Authentication certificate: {certificateName}"));
            return responses;
        }

        public void RemoveConfig()
        {
            Log.Info("Removing the service configuration.");
            _setup.ClearProfile();
            _configuratorManager.PreferredAuthenticationCertificateName = null;
            _configuratorManager.RemoveCredentials();
        }

        private ConfigurationResult SetControllerUrl(string controllerUrl)
        {
            try
            {
                _setup.SetProfile(controllerUrl);
                return Result(true, "Profile link set.");
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Log.Warn($"Invalid profile link '{controllerUrl}': '{e.Message}'");
                return Result(false, $"Invalid profile link: {e.Message}");
            }
        }

        private ConfigurationResult SetCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || password == null)
            {
                return Result(false, "Both username and password are needed.");
            }

            _configuratorManager.StoreCredentials(new Credentials(username, password));
            Log.Info($"Credentials set for '{username}'");
            return Result(true, $"Credentials set for '{username}'.");
        }

        private ConfigurationResult ImportCertificate(string path, string password)
        {
            try
            {
                var certificate = new X509Certificate2(path, password,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                using (var store = OpenLocalComputerStore(OpenFlags.ReadWrite))
                {
                    store.Add(certificate);
                }

                var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
                _configuratorManager.PreferredAuthenticationCertificateName = name;
                Log.Info($"Imported authentication certificate '{name}'");
                return Result(true, $"Authentication certificate '{name}' imported.");
            }
            catch (Exception e) when (e is CryptographicException || e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn($"Could not import certificate '{path}': '{e.Message}'");
                return Result(false, $"Could not import certificate '{path}': {e.Message}");
            }
        }

        private ConfigurationResult SelectCertificate(string name)
        {
            List<string> names;
            using (var store = OpenLocalComputerStore(OpenFlags.ReadOnly))
            {
                names = store.Certificates.Cast<X509Certificate2>()
                    .Select(certificate => certificate.GetNameInfo(X509NameType.SimpleName, false)).ToList();
            }

            if (!names.Contains(name))
            {
                Log.Warn($"Certificate '{name}' is not in the Local Computer store");
                return Result(false, $"Certificate '{name}' not found. Available certificates: " +
                                     (names.Count == 0 ? "none" : string.Join(", ", names.Select(n => $"'{n}'"))) + ".");
            }

            _configuratorManager.PreferredAuthenticationCertificateName = name;
            Log.Info($"Authentication certificate set to '{name}'");
            return Result(true, $"Authentication certificate '{name}' selected.");
        }

        private static X509Store OpenLocalComputerStore(OpenFlags flags)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(flags);
            return store;
        }

        private static ConfigurationResult Result(bool success, string response)
        {
            return new ConfigurationResult { Success = success, Response = response };
        }
    }
}
