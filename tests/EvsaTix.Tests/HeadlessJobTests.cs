using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using EvsaTixController;
using EvsaTixVpnDriver;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Service.Configurator.Contracts;
using WindowsServiceConfigurator;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The Controller stand-in (stubs/Controller/controller.json) and the VPN driver stand-in, in this process; what
    /// they print is kept.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private const string DataDirectory = "/tmp/evsatix-controller";

        private readonly ControllerServer _controller;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly TextWriter _writer;
        private VpnDriverServer _driver;

        public static readonly string ControllerJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/Controller/controller.json");

        public StandIns(string controllerJson = null)
        {
            Console.SetOut(_writer = TextWriter.Synchronized(_output));
            // The Controller and the gateways, other processes elsewhere, share this one's thread pool, and their blocking
            // reads hold its threads (Mono's SslStream reads on one); Mono starts it with a thread a core and adds one every few seconds
            ThreadPool.SetMinThreads(32, 32);
            _controller = new ControllerServer(controllerJson ?? ControllerJson);
            _controller.Start();
        }

        public string ProfileLink => "https://localhost:4443/?provider=local&fingerprint=" + _controller.CaFingerprint;

        public string Output
        {
            get
            {
                lock (_writer) // the lock of TextWriter.Synchronized's writes
                {
                    return _output.ToString();
                }
            }
        }

        public void StartDriver(string gateways, string controllerCa = DataDirectory + "/ca.pem")
        {
            _driver?.Dispose();
            _driver = null;
            if (gateways == null)
            {
                return;
            }

            var file = Path.GetTempFileName();
            File.WriteAllText(file, $"{{\"controllerCa\": \"{controllerCa}\", \"ip4\": \"100.64.0.2\", \"gateways\": {gateways}}}");
            _driver = new VpnDriverServer(file);
            _driver.Start();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }

        public void Dispose()
        {
            _driver?.Dispose();
            _controller.Dispose();
            Console.SetOut(_console);
        }
    }

    /// <summary>
    /// S1, F1 and F3: the headless service signs in to the Controller stand-in and connects its Sites through the VPN
    /// driver stand-in, which prints what the gateways receive.
    /// </summary>
    [Collection(nameof(HeadlessService))]
    public sealed class HeadlessJobTests : IDisposable
    {
        private readonly HeadlessService _service;
        private readonly ServiceContext _configurator;
        private readonly StandIns _standIns = new StandIns();

        public HeadlessJobTests(HeadlessService service)
        {
            _service = service;
            _configurator = service.Configurator;
            _configurator.RemoveConfig();
        }

        public void Dispose()
        {
            _configurator.RemoveConfig();
            _standIns.Dispose();
        }

        private string ProfileLink => _standIns.ProfileLink;

        private string Output => _standIns.Output;

        private void StartDriver(string gateways, string controllerCa = "/tmp/evsatix-controller/ca.pem") => _standIns.StartDriver(gateways, controllerCa);

        private void SignIn(string password, string profileLink = null, string username = "bob")
        {
            _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = profileLink ?? ProfileLink, Username = username, Password = password });
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 20) => StandIns.WaitFor(condition, seconds);

        private bool WaitForStatus(string status) => WaitFor(() => _configurator.FetchStatus().Status == status);

        [Fact]
        public void SignsInAndConnectsEverySite()
        {
            StartDriver("{}");

            SignIn("pass");

            Assert.True(WaitForStatus("ConnectedAll"), _configurator.FetchStatus().Status);
            Assert.Contains("gw-a1: login of 'bob'", Output);
            Assert.Contains("gw-b1: login of 'bob'", Output);
            Assert.True(_configurator.RemoveConfig().Success);
            Assert.True(WaitForStatus("Idle"));
            Assert.Contains("driver: logout", Output);
        }

        [Fact]
        public void GatewayRemediesBecomeUserActions()
        {
            const string remedy = "\"claimSuffix\": \"{0}\", \"actionIdentifier\": \"{0}\", \"providerId\": \"4f1c2a10-0000-4000-8000-000000000001\"";
            StartDriver("{\"gw-a1\": {\"remedies\": [" +
                        "{\"claim\": \"otp\", \"method\": \"otp-authentication\", \"params\": {\"message\": \"OTP\", " + string.Format(remedy, "otp") + "}}," +
                        "{\"claim\": \"pw\", \"method\": \"password-authentication\", \"params\": {\"message\": \"Password\", " + string.Format(remedy, "pw") + "}}," +
                        "{\"claim\": \"why\", \"method\": \"reason\", \"params\": {\"message\": \"Why?\", " + string.Format(remedy, "why") + "}}," +
                        "{\"claim\": \"seen\", \"method\": \"display-message\", \"params\": {\"message\": \"Monitored\", \"actionIdentifier\": \"seen\"}}]}}");

            SignIn("pass");

            var expected = new[] { nameof(OtpSeedInformationAction), nameof(EnterPasswordCredentialsAction), nameof(ReasonAction), nameof(DisplayMessageAction) };
            Assert.True(WaitFor(() => !expected.Except(_service.Configuration.ActionCenter.GetPendingConsumerActions().Select(action => action.GetType().Name)).Any()),
                string.Join(", ", _service.Configuration.ActionCenter.GetPendingConsumerActions().Select(action => action.GetType().Name)));

            // The reason goes to every gateway in the device claims, and is not asked for again
            var reason = _service.Configuration.ActionCenter.GetPendingConsumerActions().OfType<ReasonAction>().Single();
            reason.Reason = "patching";
            reason.Submit();
            string Answered() => Output.Substring(Output.IndexOf("\"reason\":\"patching\"", StringComparison.Ordinal));
            Assert.True(WaitFor(() => Output.Contains("\"reason\":\"patching\"")), Output);
            Assert.True(WaitFor(() => Answered().Contains("gw-a1: -> display-message")), Output);
            Assert.DoesNotContain("gw-a1: -> reason", Answered());
        }

        [Fact]
        public void DeviceClaimsReachTheGateway()
        {
            StartDriver("{}");

            SignIn("pass");

            Assert.True(WaitFor(() => Output.Contains("gw-a1: device claims")), Output);
            var claims = Output.Split('\n').First(line => line.Contains("gw-a1: device claims"));
            Assert.Contains("\"clientType\":\"headless\"", claims);
            Assert.Contains("\"hostsFile\":true", claims); // the Controller's on-demand claim: /etc/hosts exists
        }

        [Fact]
        public void SignInFailuresEndInTheStatus()
        {
            // The Controller answers 401 to a wrong password
            StartDriver("{}");
            SignIn("wrong");
            Assert.True(WaitFor(() => _configurator.FetchStatus().Errors.Contains("Invalid username or password.")));

            // A profile link whose fingerprint is not the Controller's CA, with no CA stored yet
            _configurator.RemoveConfig();
            _service.Configuration.SecureStorage.Wipe();
            SignIn("pass", ProfileLink.Replace("fingerprint=", "fingerprint=00"));
            Assert.True(WaitFor(() => _configurator.FetchStatus().Errors.Contains("The certificate of the controller is not valid.")));

            // A gateway that does not trust the Controller's signature refuses the claims token
            _configurator.RemoveConfig();
            StartDriver("{}", "/tmp/evsatix-controller/server.pem");
            SignIn("pass");
            Assert.True(WaitFor(() => Output.Contains("refused (3): The token is not signed by the Controller.")), Output);
            Assert.Equal("Connecting", _configurator.FetchStatus().Status);

            // A device to on-board with an OTP, which no one can enter here: asked once, not again
            _configurator.RemoveConfig();
            SignIn("pass", null, "dave");
            Assert.True(WaitFor(() => _configurator.FetchStatus().Errors.Contains("On-boarding this device is not supported by the headless service.")));
            Thread.Sleep(2000);
            Assert.Single(Regex.Matches(Output, "POST /api/v1/authentication 412"));

            // No VPN driver: the Sites never connect
            _configurator.RemoveConfig();
            StartDriver(null);
            SignIn("pass");
            Assert.False(WaitFor(() => _configurator.FetchStatus().Status.StartsWith("Connected"), 12));
        }
    }
}
