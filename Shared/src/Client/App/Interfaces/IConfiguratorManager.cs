using System;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// The service configuration that the configurator sets: profile link, credentials and certificate.
    /// </summary>
    public interface IConfiguratorManager
    {
        /// <summary>The profile link (the same value as <see cref="ISettingsManager.ControllerUrl"/>).</summary>
        Uri ControllerUrl { get; }

        /// <summary>Simple subject name of the Local Computer store certificate used for certificate sign-in.</summary>
        string PreferredAuthenticationCertificateName { get; set; }

        Credentials GetCredentials();

        void StoreCredentials(Credentials credentials);

        void RemoveCredentials();
    }
}
