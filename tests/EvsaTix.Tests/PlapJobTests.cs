using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Provider;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Utility;
using StreamJsonRpc;
using Windows.Shared.Pipe;
using Windows.Shared.UserSessionInfo;
using WindowsServiceConfigurator;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// S2 and F2: the SSO service joined as PlapApplication.Start joins it, driven over its pipe with the calls of the
    /// logon screen's credential provider; S5: the utility verb.
    /// </summary>
    [Collection(nameof(HeadlessService))]
    public sealed class PlapJobTests : IDisposable
    {
        private readonly StandIns _standIns = new StandIns();
        private readonly WindowsLogicConfiguration _configuration;
        private readonly UserLoginContextHandler _sessions;
        private readonly PlapService _service;
        private readonly ServiceContext _configurator;
        private readonly JsonRpc _provider;

        public PlapJobTests()
        {
            // Written by the installer: the UI the service starts in a user's session
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvsaTix").SetValue("UiExecutable", "/bin/true");
            var configuration = _configuration = new PlapApplication().CreateConfiguration();
            var pipeName = "evsatix.test." + Guid.NewGuid().ToString("N");
            var listeners = new PlapPipeServiceListenerFactory(pipeName + ".ui", false, configuration.ActionCenter,
                PlapUntrustedClaimsHandler.CreateUntrustedClaimsHandler(configuration.ActionCenter, configuration.AppConfiguration, new TokenProvider()));
            var sessions = _sessions = new UserLoginContextHandler(configuration.ActionCenter, new UserLoginContextFactory(listeners, "/bin/true", "/bin/true"),
                configuration.AppConfiguration.SettingsManager);
            _service = new PlapService(configuration.ActionCenter, configuration.ConfiguratorManager,
                new PipeServerFactory(pipeName, PipeServerFactory.AdminAccessRule, pipeName), configuration.LogicFactory, sessions);
            _service.StartService();
            _configurator = new ServiceContext(new PipeClientFactory(pipeName, 5));
            _configurator.RemoveConfig();
            configuration.SecureStorage.Wipe(); // devices on-boarded by earlier runs
            _standIns.StartDriver("{}");
            _configurator.SendConfiguration(new ConfigurationContract { ControllerUrl = _standIns.ProfileLink });

            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            _provider = new JsonRpc(new NewLineDelimitedMessageHandler(pipe, pipe, new JsonMessageFormatter()));
            _provider.StartListening();
        }

        public void Dispose()
        {
            _provider.Dispose();
            _configurator.RemoveConfig();
            _service.Dispose();
            _standIns.Dispose();
        }

        private JObject Call(string method, params object[] arguments) => _provider.InvokeAsync<JObject>(method, arguments).Result;

        private bool WaitFor(string method, string status, params object[] arguments) =>
            StandIns.WaitFor(() => (string) Call(method, arguments)["status"] == status);

        // request-initialize until initialized, then request-login, as the credential provider does
        private void LogIn(string username, string password)
        {
            Assert.True(StandIns.WaitFor(() => (bool) Call("check-config")["success"]));
            Call("request-initialize", username, "EVSATIX");
            Assert.True(WaitFor("check-initialize", "Initialized", username, "EVSATIX"));
            Assert.True((bool) Call("request-login", username, "EVSATIX", password)["success"]);
        }

        [Fact]
        public void SignsInBeforeWindowsLogonAndOut()
        {
            LogIn("bob", "pass");

            Assert.True(WaitFor("get-login-status", "Success"), Call("get-login-status").ToString());
            Assert.Equal("ConnectedAll", Call("get-status")["status"]);
            Assert.Contains("gw-b1: login of 'bob'", _standIns.Output);
            Assert.Equal("AlreadyLoggedIn", Call("request-initialize", "bob", "EVSATIX")["status"]);
            // No domain is reachable here: the LDAP check ends false (twice: the second reads the first's result)
            Assert.False((bool) Call("check-ldap-connection", false)["success"]);
            Thread.Sleep(1000);
            Assert.False((bool) Call("check-ldap-connection", false)["success"]);
            // bob's Windows logon: his UI cannot start here (no user session under Mono), so no PLAP session is active
            _sessions.NewSessionUser(new WindowsUser("bob", "EVSATIX"));
            Assert.True((bool) Call("request-logout")["success"]);
            Assert.True(StandIns.WaitFor(() => _standIns.Output.Contains("driver: logout")));
        }

        [Fact]
        public void OnBoardsWithTheOneTimePassword()
        {
            LogIn("dave", "pass");

            Assert.True(WaitFor("get-login-status", "OnboardingRequired"), Call("get-login-status").ToString());
            var status = Call("get-login-status");
            Assert.Equal("KRSXG5CTMVRXEZLU", status["onboardingSecret"]);
            Assert.StartsWith("Qk", (string) status["onboardingImage"]); // a bitmap ("BM")
            Assert.Contains("authenticator app", (string) status["onboardingMessage"]);

            Assert.True((bool) Call("request-onboarding", "000000")["success"]);
            Assert.True(WaitFor("get-login-status", "Error"));
            Assert.Contains("The one-time password is not valid", (string) Call("get-login-status")["error"]);

            // The logon screen starts over: the sign-in asks for on-boarding again
            LogIn("dave", "pass");
            Assert.True(WaitFor("get-login-status", "OnboardingRequired"), Call("get-login-status").ToString());
            Assert.True((bool) Call("request-onboarding", Totp("KRSXG5CTMVRXEZLU"))["success"]);
            Assert.True(WaitFor("get-login-status", "Success"), Call("get-login-status").ToString());
        }

        [Fact]
        public void LoginStatesTheCredentialProviderShows()
        {
            // Initialized, not yet asked to log in
            Call("request-initialize", "bob", "EVSATIX");
            Assert.True(WaitFor("check-initialize", "Initialized", "bob", "EVSATIX"));
            Assert.Equal("Stopped", Call("get-login-status")["status"]);

            // Another user's Windows session is active
            var handler = new PlapLoginHandler(_configuration.ActionCenter, _configuration.ConfiguratorManager);
            Assert.Equal(PlapLoginHandler.InitializeStatusCode.OtherUserLoggedIn, handler.Initialize("bob", "EVSATIX", @"EVSATIX\carol", true));

            LogIn("bob", "wrong");
            Assert.True(WaitFor("get-login-status", "Error"));
            Assert.Contains("Invalid username or password", (string) Call("get-login-status")["error"]);

            // Push on-boarding: the credential provider waits while the user's device confirms
            LogIn("erin", "pass");
            Assert.True(StandIns.WaitFor(() => Call("get-login-status").ToString().Contains("Confirm the push")
                                               || (string) Call("get-login-status")["status"] == "Success"));
            Assert.True(WaitFor("get-login-status", "Success"));

            Call("remove-config");
            Assert.False((bool) Call("check-config")["success"]);
        }

        [Fact]
        public void UtilityOpensTheProgramItIsGiven()
        {
            var marker = Path.GetTempFileName();
            File.Delete(marker);
            var script = Path.GetTempFileName();
            File.WriteAllText(script, $"#!/bin/sh\ntouch {marker}\n");
            Process.Start("chmod", "+x " + script)?.WaitForExit();

            Assert.Equal(0, UtilityCommands.Run(new UtilityOptions { OpenProcess = script }));
            Assert.True(StandIns.WaitFor(() => File.Exists(marker), 5));
            Assert.Equal(-1, UtilityCommands.Run(new UtilityOptions()));
        }

        // RFC 6238 TOTP of a base32 secret, as an authenticator app shows it
        private static string Totp(string secret)
        {
            var key = new byte[secret.Length * 5 / 8];
            for (var bit = 0; bit < key.Length * 8; bit++)
            {
                if (("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(secret[bit / 5]) >> (4 - bit % 5) & 1) == 1)
                {
                    key[bit / 8] |= (byte) (0x80 >> bit % 8);
                }
            }

            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            Array.Reverse(counter);
            var hash = new HMACSHA1(key).ComputeHash(counter);
            var offset = hash[19] & 0x0F;
            return (((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000).ToString("D6");
        }
    }
}
