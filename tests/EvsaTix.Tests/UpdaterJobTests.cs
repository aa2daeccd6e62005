using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Updater.Service;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// F5, U1 and U2: the headless service downloads the update the Controller stand-in serves and asks the update
    /// service (in this process, on its pipe) to install it; the update service refuses it at the file-permission step
    /// (no ACLs under Mono); the bootloader copies and marks the upgrade up to the service control manager.
    /// </summary>
    [Collection(nameof(HeadlessService))]
    public sealed class UpdaterJobTests : IDisposable
    {
        private const string UpdateUrl = "http://127.0.0.1:4480/EvsaTixInstaller.exe";
        private const string Updates = "/usr/share/EvsaTix/Updates";
        private static readonly string Bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..");
        private static readonly string InstallerFile = Path.GetFullPath(Path.Combine(Bin, "EvsaTixInstaller/EvsaTixInstaller.exe"));

        private readonly HeadlessService _service;
        private readonly UpdateService _updateService = new UpdateService();
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private StandIns _standIns;

        public UpdaterJobTests(HeadlessService service)
        {
            _service = service;
            _service.Configurator.RemoveConfig();
            Log.Logger = new ConsoleLog();
            Log.Level = LogLevel.Debug;
            _updateService.StartService();
        }

        public void Dispose()
        {
            Log.Logger = null;
            _service.Configurator.RemoveConfig();
            _updateService.Dispose();
            _standIns?.Dispose();
            Directory.Delete(_folder, true);
        }

        private string Output => _standIns.Output;

        // The Controller stand-in (it also keeps the console output) with this update URL; with a URL bob signs in
        private void Start(string updateUrl, string updateFile = null)
        {
            var controller = JObject.Parse(File.ReadAllText(StandIns.ControllerJson));
            controller["clientUpdateUrl"] = updateUrl;
            controller["updateFile"] = updateUrl == UpdateUrl ? InstallerFile : updateFile; // null: nothing serves it; a missing file: 404
            controller["deviceScripts"] = new JObject();
            File.WriteAllText(Path.Combine(_folder, "controller.json"), controller.ToString());
            _standIns = new StandIns(Path.Combine(_folder, "controller.json"));
            if (updateUrl == null)
            {
                return;
            }

            _standIns.StartDriver("{}");
            _service.Configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = _standIns.ProfileLink, Username = "bob", Password = "pass" });
        }

        [Fact]
        public void DownloadsTheUpdateAndHandsItToTheUpdateService()
        {
            if (Directory.Exists(Updates))
            {
                Directory.Delete(Updates, true); // the download creates it again
            }

            Start(UpdateUrl);

            NewClientUpdateAction Update() => _service.Configuration.ActionCenter.GetPendingConsumerActions().OfType<NewClientUpdateAction>().FirstOrDefault();
            Assert.True(StandIns.WaitFor(() => Update() != null), Output);
            Assert.Contains("GET /EvsaTixInstaller.exe HTTP/1.1 200", Output);
            Assert.Equal(UpdateClientState.Complete, Update().UpdateResult.State);

            // The user accepts: the update service gets the downloaded file and refuses it here
            Update().Submit();
            Assert.True(StandIns.WaitFor(() => Update()?.ErrorMessage != null), Output);
            Assert.Equal("The update could not be started.", Update().ErrorMessage.Message);
            Assert.Contains("Received update request with contract: '{\"path\":\"/usr/share/EvsaTix/Updates/EvsaTixInstaller.exe\"}'", Output);
            Assert.Contains("Permission failure", Output);

            // An update state after the sign-out, before the next sign-in
            Assert.True(StandIns.WaitFor(() => _service.Configurator.FetchStatus().Status == "ConnectedAll"), Output);
            _service.Configurator.RemoveConfig();
            Assert.True(StandIns.WaitFor(() => _service.Configurator.FetchStatus().Status == "Idle"), Output);
            _service.Configuration.LogicFactory.VersionUpdateLogic.TriggerVersionUpdate(UpdateUrl);
            Assert.True(StandIns.WaitFor(() => Output.Split(new[] { "Download completed" }, StringSplitOptions.None).Length == 3), Output);
        }

        [Fact]
        public void UpdateServiceRefusesWhatItChecks()
        {
            Start(null);
            var big = Path.Combine(_folder, "big.exe");
            using (var file = File.Create(big))
            {
                file.SetLength(157286401L);
            }

            Assert.False(UpdateServiceClient.Update(InstallerFile));
            Assert.Contains("Permission failure", Output);
            Assert.False(UpdateServiceClient.Update(Path.Combine(_folder, "none.exe")));
            Assert.Contains("Could not locate installer in path", Output);
            Assert.False(UpdateServiceClient.Update(@"\\server\share\setup.exe"));
            Assert.Contains(@"Installer in path \\server\share\setup.exe is on a network drive", Output);
            Assert.False(UpdateServiceClient.Update(big));
            Assert.Contains("is bigger than '158' MB", Output);
        }

        [Theory]
        [InlineData("http://127.0.0.1:1/Unreachable.exe", null)] // nothing listens
        [InlineData("http://127.0.0.1:4480/Missing.exe", "none.exe")] // the Controller answers 404
        [InlineData("http://127.0.0.1:4480/Taken.exe", "taken")] // served, but a folder holds the file's place
        public void FailedDownloadReportsAnError(string url, string? updateFile)
        {
            var file = Path.Combine(Updates, Path.GetFileName(url));
            if (updateFile == "taken")
            {
                Directory.CreateDirectory(file);
                updateFile = InstallerFile;
            }

            Start(url, updateFile);

            Assert.True(StandIns.WaitFor(() => Output.Contains("Client update state 'Error'")), Output);
            Assert.Contains("Error during file download.", Output);
            Assert.False(File.Exists(file));
            if (Directory.Exists(file))
            {
                Directory.Delete(file);
            }
        }

        [Fact]
        public void BootloaderCopiesTheUpgradeAndMarksIt()
        {
            // The bootloader copies the folder it runs from (here the tests') to InstallLocation
            Start(null);
            var install = Path.Combine(_folder, "install");
            RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterInstallLocationQuery, install);
            RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, 0);
            try
            {
                // The service control manager is the host's: Mono has none
                Assert.Throws<NotImplementedException>(SelfUpdate.Update);
                Assert.True(File.Exists(Path.Combine(install, "EvsaTix.Tests.dll")));
                Assert.Equal("1", RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery));

                // A copy that fails every try (InstallLocation is a file) marks no upgrade
                var file = Path.Combine(_folder, "file");
                File.WriteAllText(file, "");
                RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterInstallLocationQuery, file);
                RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, 0);
                Assert.Throws<NotImplementedException>(SelfUpdate.Update);
                Assert.Equal("0", RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery));
            }
            finally
            {
                RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, 0);
            }
        }
    }
}
