/*
 * Builds and starts the PLAP (Windows sign-in) service. The constructor reads the service
 * executable path from the registry. CreateConfiguration reads the UI executable path, fails
 * without it, and builds a configuration with in-memory credential storage and a shortcut launcher
 * for the client path. Start connects a token provider, an untrusted-claims handler, a listener
 * factory on the UI PLAP pipe and a user login context handler. It then runs PlapWindowsService
 * around PlapService on an admin-only pipe. Start reads _uiPath, so CreateConfiguration has to run
 * first.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using JetBrains.Annotations;
using Microsoft.Win32;
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.Logs;
using Log = Shared.Debug.Log;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;
using Windows.Shared.UserSessionInfo;
using CertificateManager = Shared.Cryptography.CertificateManager;

namespace Stratus.WindowsClient.Application
{
    public class PlapApplication : IWindowsApplication
    {
        /// <summary>
        /// Set by CreateConfiguration and read in Start; it is null until CreateConfiguration has
        /// run.
        /// </summary>
        private string _uiPath;
        /// <summary>
        /// Service executable path, read once at construction; it is passed to the shortcut
        /// launcher and to the user login context factory.
        /// </summary>
        private readonly string _clientPath;

        [UsedImplicitly]
        public PlapApplication()
        {
            _clientPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationServiceExecutable, RegistryView.Default);
        }

        public void SetupLog(Shared.Debug.LogLevel parsedLogLevel)
        {
            Log.Level = parsedLogLevel;

            // Here the logger is attached before the registry overrides are read.
            Log.Logger = new Shared.Debug.FileLog(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), "service");
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }
            // The PLAP-specific registry level is checked last, so it wins when both are set: a
            // general Debug and a PLAP Info end as Info.
            if (LogUtil.ReadPlapLogLevelRegistry(out logLevel))
            {
                Log.Level = logLevel;
            }
        }

        public bool UpgradeRequired()
        {
            return true;
        }

        public void PreMigration()
        {
            Migrate.PreMigration(MigrateType.System);
        }

        public void PostMigration()
        {
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            // Re-read on every call, so each configuration uses the current registry value.
            _uiPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable, RegistryView.Default);

            // A missing or empty UI path ends configuration with an ApplicationException, so no
            // configuration is returned without it.
            if (string.IsNullOrEmpty(_uiPath))
            {
                Thread.Sleep(5000); // This might just be a legacy install being upgraded, let's give it some time and see if it's still there
                throw new System.ApplicationException("Could not locate UI install path");
            }

            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new Script.PowerShellScriptExtension(),
                new Script.VbScriptExtension()
            };
            var keychain = new Keychain(ServiceConstants.ServiceKeychainTargetPrefix);
            // PlapSecureStorage keeps credentials in memory and hands them out only once.
            var secureStorage = new PlapSecureStorage(new CertificateManager(ApplicationConstants.CertificateStoreName), keychain);
            var settingsManager = new ServiceSettingsManager(secureStorage, keychain);

            // Unlike headless mode, shortcuts go through a launcher that is given the service
            // executable path.
            var actionCenter = new ActionCenter(new PlapShortcutLauncher(_clientPath), Shared.Client.DeviceClaims.ClientType.HeadlessPlap);
            var clientFactory = new PipeClientFactory(ServiceConstants.VpnPipeName, settingsManager.TimeoutSettings.ConnectionTimeout);
            var config = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformation.SystemInformationProvider(new SystemInformation.DeviceId.RegistryFirstWmicBackup()),
                DemandClaimProvider = new SystemInformation.OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settingsManager, scriptExtensionHandlers)
            };
            // The PLAP update logic is always used, and LogicFactory is told Always-On is off.
            var versionUpdateLogic = new Updater.WindowsPlapVersionUpdateLogic();

            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = new LogicFactory(config, clientFactory, actionCenter, versionUpdateLogic, Shared.Client.DeviceClaims.ClientType.HeadlessPlap, false),
                ConfiguratorManager = settingsManager,
                SecureStorage = secureStorage
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic versionUpdateLogic)
        {
            return false;
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            // This token provider is shared with the claims handler, which marks the claims token
            // out of date whenever a user pipe stream opens.
            var tokenProvider = new Shared.Client.Logic.Provider.TokenProvider();
            var untrustedClaimsHandler = PlapUntrustedClaimsHandler.CreateUntrustedClaimsHandler(windowsConfig.ActionCenter, windowsConfig.AppConfiguration, tokenProvider);

            // Listeners on the UI PLAP pipe don't quit when the connection is lost; the pipe name
            // is also used as the debug name.
            var plapServiceListenerFactory = new Plap.Factory.PlapPipeServiceListenerFactory(ServiceConstants.UiPlapPipeServiceName, false, windowsConfig.ActionCenter, untrustedClaimsHandler, ServiceConstants.UiPlapPipeServiceName);
            // The factory gets both executable paths so it can start the user-side process for a
            // session.
            var userLoginContextFactory = new Plap.Login.UserLoginContextFactory(plapServiceListenerFactory, _uiPath, _clientPath);
            // The same handler instance goes to PlapService and to PlapWindowsService, so both act
            // on one session state.
            var userLoginContextHandler = new Plap.Login.UserLoginContextHandler(windowsConfig.ActionCenter, userLoginContextFactory, windowsConfig.AppConfiguration.SettingsManager);

            // Only the admin access rule is granted on the PLAP service pipe.
            var access = new List<PipeAccessRule> { PipeServerFactory.AdminAccessRule };
            WindowsService.Start(new PlapWindowsService(new PlapService(
                                                            windowsConfig.ActionCenter,
                                                            windowsConfig.ConfiguratorManager,
                                                            new PipeServerFactory(ServiceConstants.PlapPipeServiceName, access, ServiceConstants.PlapPipeServiceName),
                                                            windowsConfig.LogicFactory, userLoginContextHandler),
                                                        userLoginContextHandler));
        }
    }
}
