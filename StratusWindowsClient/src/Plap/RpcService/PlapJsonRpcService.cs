using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Shared.Client.Tokens;
using System.Collections.Generic;
using StreamJsonRpc;
using Shared.Service.Interfaces;
using System.Threading.Tasks;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Windows.Shared.Ldap;

namespace Stratus.WindowsClient.Plap.RpcService
{
    /// <summary>
    /// This class is used for all the rpc calls from ICA to the windows service.
    /// </summary>
    internal class PlapJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;
        private readonly IPlapSessionConsumer _plapSessionConsumer;
        private Task<bool> _checkLdapTask;
        private string _domain;

        public PlapJsonRpcService(PlapLoginHandler plapLoginHandler, ConfigureParser configureParser,
            IPlapSessionConsumer plapSessionConsumer) : base(configureParser, plapLoginHandler)
        {
            _plapLoginHandler = plapLoginHandler;
            _configureParser = configureParser;
            _plapSessionConsumer = plapSessionConsumer;
            // Set authentication to not validate JWT token
            IgnoreAuthenticationParameters = true;
        }

        #region Pre-Login

        [JsonRpcMethod("check-config")]
        public GenericContract CheckConfig()
        {
            Log.Info("Received request to check config");

            var configured = _configureParser.GetControllerUrlResponse().Configured &&
                              _configureParser.GetProviderResponse().Configured;
            
            return new GenericContract { Success = configured };
        }

        [JsonRpcMethod("request-initialize")]
        public StatusContract RequestInitialize(string username, string domain)
        {
            Log.Info("Received request to initialize");
            _domain = null;
            return new StatusContract { Status = _plapLoginHandler.Initialize(username, domain, _plapSessionConsumer.PlapUser, _plapSessionConsumer.UserPlapSessionIsActive).ToString() };
        }

        [JsonRpcMethod("check-initialize")]
        public StatusContract CheckInitialize(string username, string domain)
        {
            Log.Info("Received request to check if service is initialized");

            return new StatusContract { Status = _plapLoginHandler.IsInitialized().ToString() };
        }

        [JsonRpcMethod("request-login")]
        public GenericContract RequestLogin(string username, string domain, string password)
        {
            Log.Info($"Recieved login request for '{username}'");
            var contract = new GenericContract { Success = false };

            _domain = domain;

            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return contract;
            }

            _plapSessionConsumer.LoggedInPlapUser(username, domain);

            contract.Success = _plapLoginHandler.Login(new Credentials(username, password));

            return contract;
        }

        /// <summary>
        /// used for all ID providers except EvsaTix. manually pass a pin instead.
        /// </summary>
        [JsonRpcMethod("request-onboarding")]
        public GenericContract RequestOnboarding(string pin)
        {
            return new GenericContract { Success = _plapLoginHandler.Onboard(pin) };
        }

        [JsonRpcMethod("get-login-status")]
        public LoginContract GetLoginStatus()
        {
            Log.Info("Received request to get login status");

            return _plapLoginHandler.GetPlapLoginContract();
        }

        #endregion

        #region Post-Login

        [JsonRpcMethod("check-ldap-connection")]
        public GenericContract CheckLdapConnection(bool forceKill)
        {
            Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

            if (forceKill)
            {
                Log.Info("Stop any ongoing LDAP check");
                if (_checkLdapTask != null && _checkLdapTask.IsCompleted)
                {
                    _checkLdapTask.Dispose();
                }
                _checkLdapTask = null;
            }

            if (_checkLdapTask == null || (_checkLdapTask.IsCompleted && !_checkLdapTask.Result))
            {
                Log.Info("Start a new LDAP check");
                _checkLdapTask = Task.Run(() => Queries.IsConnected(_domain));
            }

            return new GenericContract { Success = _checkLdapTask.IsCompleted && _checkLdapTask.Result };
        }

        #endregion

        public override StatusContract GetStatus()
        {
            Log.Info("Received request to get status");

            var contract = new StatusContract { Status = _plapLoginHandler.PlapStatus };
            contract.Errors = _plapLoginHandler.SetupError != null ? new List<string> { _plapLoginHandler.SetupError } : new List<string>();

            return contract;
        }

        [JsonRpcMethod("request-logout")]
        public GenericContract RequestLogout()
        {
            Log.Info("Received request to logout");

            var contract = new GenericContract { Success = false };

            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return contract;
            }

            _plapSessionConsumer.LoggedOutPlapUser();

            contract.Success = _plapLoginHandler.RequestLogout();

            return contract;
        }

        protected override void Logout()
        {
            _plapLoginHandler.RequestLogout();
        }
    }
}
