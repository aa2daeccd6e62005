using System;
using System.Collections.Generic;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Utility;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using CertificateManager = Shared.Cryptography.CertificateManager;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// The per-user client: serves the user's UI program and keeps the user's settings and secrets.
    /// </summary>
    public class ClientApplication : IWindowsApplication
    {
        private readonly SharedServiceOptions _options;

        public ClientApplication(SharedServiceOptions options)
        {
            _options = options;
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            if (_options.LogToConsole)
            {
                Log.Logger = new ConsoleLog();
            }
            else if (!_options.NoLogToFile)
            {
                Log.Logger = new FileLog(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ApplicationConstants.Id, "Logs"), "client");
            }
        }

        public bool UpgradeRequired()
        {
            return false;
        }

        public void PreMigration()
        {
        }

        public void PostMigration()
        {
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            var keychain = new Keychain($"{ApplicationConstants.CredentialKeyId}.{Environment.UserName}:");
            var secureStorage = new SecureStorage(new CertificateManager(ApplicationConstants.CertificateStoreName), keychain);
            // Not a service: device scripts go to the user's local application data
            var settingsManager = new ServiceSettingsManager(secureStorage, keychain) { IsService = false };

            var actionCenter = new ActionCenter(new UtilityShortcutHandler(), ClientType.Client);
#if PROXY_CLIENT
            // The local proxy in place of the VPN driver; the user's proxy settings name its PAC script until logout
            WindowsProxyAutoConfig.SaveCurrentInternetConfiguration();
            var vpnDevice = new ProxyVpnDevice(new WindowsProxyAutoConfig());
            ITextCommunicationFactory clientFactory = new ProxyControlChannelFactory(vpnDevice);
#else
            IVpnDevice vpnDevice = null;
            ITextCommunicationFactory clientFactory = new PipeClientFactory(ServiceConstants.VpnPipeName, settingsManager.TimeoutSettings.ConnectionTimeout);
#endif
            var config = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformation.SystemInformationProvider(new SystemInformation.DeviceId.RegistryFirstWmicBackup()),
                DemandClaimProvider = new SystemInformation.OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settingsManager, new List<ScriptExtensionHandler>
                {
                    new Script.PowerShellScriptExtension(),
                    new Script.VbScriptExtension()
                })
            };

            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = new LogicFactory(config, clientFactory, actionCenter, new NullVersionUpdateLogic(), ClientType.Client, false, vpnDevice)
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic versionUpdateLogic)
        {
            return false;
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            using var clientApp = new ClientApp(windowsConfig.LogicFactory, windowsConfig.ActionCenter, _options.UiPipeArgs, _options.Websocket);
            clientApp.Run();
        }
    }
}
