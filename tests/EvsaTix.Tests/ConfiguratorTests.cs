using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Shared.Client.App;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Application;
using Windows.Shared.Pipe;
using WindowsServiceConfigurator;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The headless service joined as HeadlessApplication does, on its own pipe, and the configurator's ServiceContext.
    /// One for all tests: the service's storage is the machine's.
    /// </summary>
    public sealed class HeadlessService : IDisposable
    {
        private readonly ServiceApp _service;

        internal ServiceContext Configurator { get; }

        internal WindowsLogicConfiguration Configuration { get; }

        public HeadlessService()
        {
            var pipeName = "evsatix.test." + Guid.NewGuid().ToString("N");
            var configuration = Configuration = new HeadlessApplication().CreateConfiguration();
            configuration.SecureStorage.Wipe(); // e.g. another Controller's CA from a manual run
            _service = new ServiceApp(configuration.ActionCenter,
                new PipeServerFactory(pipeName, PipeServerFactory.AdminAccessRule, pipeName),
                configuration.ConfiguratorManager, configuration.AppConfiguration.PlatformTools, configuration.LogicFactory);
            _service.StartService();
            Configurator = new ServiceContext(new PipeClientFactory(pipeName, 5));
        }

        public void Dispose() => _service.Dispose();
    }

    [CollectionDefinition(nameof(HeadlessService))]
    public class HeadlessServiceCollection : ICollectionFixture<HeadlessService>
    {
    }

    [Collection(nameof(HeadlessService))]
    public class ConfiguratorTests
    {
        // Nothing listens on port 1: the sign-in fails at once
        private const string ProfileLink = "https://127.0.0.1:1/?provider=local&fingerprint=ab12";

        private readonly ServiceContext _configurator;

        public ConfiguratorTests(HeadlessService service)
        {
            _configurator = service.Configurator;
            _configurator.RemoveConfig();
        }

        /// <summary>The configurator's Main, talking to this fixture's service.</summary>
        private int Configurator(params string[] args)
        {
            typeof(Program).GetField("ServiceContext", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _configurator);
            var logger = Log.Logger;
            try
            {
                return (int) typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                Log.Logger = logger;
            }
        }

        private string[] StoredConfig() => _configurator.GetConfig().Configs.Select(config => config.Response).ToArray();

        [Fact]
        public void SetStoresProfileLinkAndCredentials()
        {
            var response = _configurator.SendConfiguration(new ConfigurationContract
            {
                ControllerUrl = ProfileLink, Username = "bob", Password = "pass"
            });

            Assert.All(response.Results, result => Assert.True(result.Success, result.Response));
            Assert.Contains("Profile link: " + ProfileLink, StoredConfig());
            Assert.Contains("Username: bob", StoredConfig());
        }

        [Fact]
        public void SetRefusesLinkWithoutIdentityProvider()
        {
            var response = _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = "https://controller.example" });

            Assert.False(response.Results.Single().Success);
            Assert.Contains("No profile link is set.", StoredConfig());
            Assert.Equal(78, Configurator("set", "-o", "https://controller.example"));
        }

        [Fact]
        public void StatusCarriesTheSignInError()
        {
            Assert.Empty(_configurator.FetchStatus().Errors);

            _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = ProfileLink });

            StatusContract status = null;
            for (var i = 0; i < 50 && (status == null || status.Errors.Count == 0); i++)
            {
                Thread.Sleep(200);
                status = _configurator.FetchStatus();
            }

            Assert.Contains(status.Errors, error => error.Contains("The connection failed."));
        }

        [Fact]
        public void GetConfigShowsNothingWhenUnconfigured()
        {
            Assert.Equal(new[]
            {
                "No profile link is set.", "No identity provider is selected.", "No credentials are set.",
                "No authentication certificate is set."
            }, StoredConfig());
        }

        [Fact]
        public void ResetConfigRemovesLinkAndCredentials()
        {
            _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = ProfileLink, Username = "bob", Password = "pass" });

            Assert.True(_configurator.RemoveConfig().Success);

            Assert.Contains("No profile link is set.", StoredConfig());
            Assert.Contains("No credentials are set.", StoredConfig());
        }

        [Fact]
        public void ResetServiceReloadsTheStoredConfiguration()
        {
            _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = ProfileLink });

            Assert.True(_configurator.RequestReload().Success);

            Assert.Contains("Profile link: " + ProfileLink, StoredConfig());
        }
    }
}
