namespace Shared.Client.Logic.Components.Controller.Types
{
    public enum CertificationForceUpdate
    {
        NoUpdate,
        /// <summary>A new VPN certificate must be requested (the CA changed).</summary>
        VpnCert,
        /// <summary>The server certificate was rejected: try the next CA certificate.</summary>
        NextCaCert
    }
}
