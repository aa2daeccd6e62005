using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// An identity provider of the controller, by its type: "Credentials" (user name and password) or "Certificate".
    /// </summary>
    public abstract class IdentityProvider
    {
        protected IdentityProvider(ProviderNameObject provider)
        {
            Name = provider.Name;
            DisplayName = provider.DisplayName;
        }

        /// <summary>
        /// The provider for the controller's description, or null for a type this client cannot sign in with.
        /// </summary>
        public static IdentityProvider Create(ProviderNameObject provider)
        {
            switch (provider.Type)
            {
                case "Credentials":
                    return new CredentialProvider(provider);
                case "Certificate":
                    return new CertificateIdentityProvider(provider);
                default:
                    Log.Warn($"Identity provider type '{provider.Type}' of '{provider.Name}' is not supported.");
                    return null;
            }
        }

        public string Name { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Where the controller redirected the last authentication to (an external identity provider).
        /// </summary>
        public string SeeOtherLocation { get; private set; }

        /// <summary>
        /// Renewing the claims token needs the user (nothing kept to authenticate with).
        /// </summary>
        public abstract bool RequireUiAction { get; }

        public virtual string AuthenticationFailureMessage => DisplayMessages.LoginFailed;

        public abstract ILoginHandler CreateLoginHandler(ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage,
            LoginData loginData);

        /// <summary>
        /// The authentication answered: a pending redirect is used up.
        /// </summary>
        public void DiscardToken()
        {
            SeeOtherLocation = null;
        }

        public void SeeOther(string location)
        {
            Log.Info($"Identity provider '{Name}' redirected to '{location}'.");
            SeeOtherLocation = location;
        }

        /// <summary>
        /// What this provider sends to authenticate (the body of POST authentication, without the device).
        /// </summary>
        public virtual Dictionary<string, object> CreateAuthenticationBody()
        {
            return new Dictionary<string, object> { ["providerName"] = Name };
        }
    }
}
