/*
 * Builds and starts the headless Windows service. CreateConfiguration assembles a
 * WindowsLogicConfiguration from keychain-backed secure storage, a settings manager, an action
 * center with a dummy shortcut handler and a VPN pipe client factory. Start reads that result, so
 * it has to run after CreateConfiguration. Start runs a ServiceApp behind an admin-only pipe
 * server. A registry flag switches the platform tools and the update logic to their Always-On
 * variants.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using JetBrains.Annotations;
using Microsoft.Win32;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Logs;
using Log = Shared.Debug.Log;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;
using CertificateManager = Shared.Cryptography.CertificateManager;

namespace Stratus.WindowsClient.Application
{
    public class HeadlessApplication : IWindowsApplication
    {
        [UsedImplicitly]
        public HeadlessApplication()
        {
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            // The command-line level is set first so it stays in force when the registry holds no
            // override; a registry value, when one is read, replaces it.
            Log.Level = parsedLogLevel;

            // Update the loglevel in log by registry
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            // The file logger is attached only after the level is settled; it writes under the
            // program data folder with the "service" name.
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), "service");
        }

        public bool UpgradeRequired()
        {
            // Always reports that an upgrade is required for this variant.
            return true;
        }

        public void PreMigration()
        {
            // Runs the shared pre-migration step in system scope.
            Migrate.PreMigration(MigrateType.System);
        }

        public void PostMigration()
        {
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            // Device scripts can be run through the PowerShell and VBScript handlers; this same
            // list is handed to DeviceScriptHandler below.
            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new Script.PowerShellScriptExtension(),
                new Script.VbScriptExtension()
            };
            // One keychain is shared by the secure storage and the settings manager, so both work
            // under the same service target prefix.
            var keychain = new Keychain(ServiceConstants.ServiceKeychainTargetPrefix);
            var secureStorage = new SecureStorage(new CertificateManager(ApplicationConstants.CertificateStoreName), keychain);
            var settingsManager = new ServiceSettingsManager(secureStorage, keychain);

            var actionCenter = new ActionCenter(new Shared.Client.Logic.Components.Ui.Interfaces.DummyShortcutHandler(), Shared.Client.DeviceClaims.ClientType.Headless);
            // The connection timeout comes from the settings manager, so the settings manager has
            // to be built before the pipe client factory.
            var clientFactory = new PipeClientFactory(ServiceConstants.VpnPipeName, settingsManager.TimeoutSettings.ConnectionTimeout);

            var config = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformation.SystemInformationProvider(new SystemInformation.DeviceId.RegistryFirstWmicBackup()),
                DemandClaimProvider = new SystemInformation.OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settingsManager, scriptExtensionHandlers)
            };

            // Default update logic for headless mode; the Always-On branch below replaces it.
            IVersionUpdateLogic versionUpdateLogic = new WindowsHeadlessVersionUpdateLogic();

            // Any non-zero integer in the Always-On registry value turns the mode on; zero leaves
            // it off.
            var alwaysOn = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationAlwaysOn, RegistryView.Default) != 0;
            if (alwaysOn)
            {
                Log.Info("Running in Always-On mode.");
                // PlatformTools is only assigned here; outside Always-On it keeps whatever
                // AppConfiguration provides.
                config.PlatformTools = new AlwaysOnHeadlessPlatformTools();
                versionUpdateLogic = new WindowsAlwaysOnVersionUpdateLogic();
            }

            // The same alwaysOn flag is passed to LogicFactory, so the logic and the platform
            // tools agree on the mode.
            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = config,
                LogicFactory = new LogicFactory(config, clientFactory, actionCenter, versionUpdateLogic,
                                                Shared.Client.DeviceClaims.ClientType.Headless, alwaysOn),
                ConfiguratorManager = settingsManager,
                SecureStorage = secureStorage
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic versionUpdateLogic)
        {
            // Never reports an available update.
            return false;
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            // Only the admin access rule is granted on the service pipe.
            var access = new List<PipeAccessRule> { PipeServerFactory.AdminAccessRule };
            WindowsService.Start(new ServiceApp(
                windowsConfig.ActionCenter,
                new PipeServerFactory(ServiceConstants.PipeServiceName, access, 
                    ServiceConstants.PipeServiceName), windowsConfig.ConfiguratorManager,
                windowsConfig.AppConfiguration.PlatformTools,
                windowsConfig.LogicFactory));
        }
    }
}
