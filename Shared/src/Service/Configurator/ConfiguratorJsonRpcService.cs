using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// The JSON-RPC methods the configurator calls on a service.
    /// </summary>
    public class ConfiguratorJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _serviceConfigHandler;

        /// <summary>
        /// Authentication comes from elsewhere (the Windows logon), so the configurator's authentication parameters
        /// are refused.
        /// </summary>
        protected bool IgnoreAuthenticationParameters { get; set; }

        public ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler serviceConfigHandler)
        {
            _configureParser = configureParser;
            _serviceConfigHandler = serviceConfigHandler;
        }

        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public ConfigurationResponseContract SendConfig(ConfigurationContract contract)
        {
            Log.Info("Received request to set configuration");

            var results = _configureParser.Configure(contract, IgnoreAuthenticationParameters);
            if (results.Exists(result => result.Success))
            {
                _serviceConfigHandler.SetConfigRenewed();
            }

            return new ConfigurationResponseContract { Results = results };
        }

        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig()
        {
            Log.Info("Received request to remove configuration");

            _configureParser.RemoveConfig();
            Logout();

            return new GenericContract { Success = true };
        }

        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload()
        {
            Log.Info("Received request to reload");

            _serviceConfigHandler.Reload();

            return new GenericContract { Success = true };
        }

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig()
        {
            Log.Info("Received request to get configuration");

            return new StoredConfigurationContract
            {
                Configs = _configureParser.GetStoredConfig(!IgnoreAuthenticationParameters)
                    .Select(response => new StoredConfig { Response = response.Response }).ToList()
            };
        }

        [JsonRpcMethod("get-status")]
        public virtual StatusContract GetStatus()
        {
            Log.Info("Received request to get status");

            var setupError = _serviceConfigHandler.SetupError;
            return new StatusContract
            {
                Status = _serviceConfigHandler.PlapStatus,
                Errors = setupError != null ? new List<string> { setupError } : new List<string>()
            };
        }

        /// <summary>
        /// Signs the service out after its configuration was removed.
        /// </summary>
        protected virtual void Logout()
        {
            _serviceConfigHandler.RequestLogout();
        }
    }
}
