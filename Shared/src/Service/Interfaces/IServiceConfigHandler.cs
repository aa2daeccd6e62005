namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Applies the configuration that the configurator stored and reports the service state.
    /// </summary>
    public interface IServiceConfigHandler
    {
        /// <summary>Connection status text for get-status (named after its first implementer, the PLAP service).</summary>
        string PlapStatus { get; }

        string SetupError { get; }

        void SetConfigRenewed();

        void Reload();

        bool RequestLogout();
    }
}
