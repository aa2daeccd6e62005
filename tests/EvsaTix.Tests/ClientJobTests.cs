using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Openssl;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using Windows.Shared.Pipe;
using StreamJsonRpc;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// S3: the per-user client as the `client -u` verb joins it, driven over its UI pipe as the UI program drives it.
    /// </summary>
    [Collection(nameof(HeadlessService))]
    public sealed class ClientJobTests : IDisposable
    {
        private readonly StandIns _standIns = new StandIns();

        public void Dispose() => _standIns.Dispose();

        private sealed class Ui
        {
            public JObject State { get; private set; } = new JObject();

            [JsonRpcMethod("state", UseSingleObjectParameterDeserialization = true)]
            public void OnState(JObject state) => State = state;

            public Func<bool> Shows(string action) => () => State["actions"]?.ToString().Contains(action) == true;
        }

        // Starts the client as `client -u PIPEARGS [-w]` does and connects the UI to it.
        private (JsonRpc Rpc, Ui Ui, Task Run) StartClient(bool websocket)
        {
            var pipeArgs = websocket ? "47123" : Guid.NewGuid().ToString("N");
            var configuration = new ClientApplication(new ClientOptions()).CreateConfiguration();
            configuration.AppConfiguration.SecureStorage.Wipe();
            var client = new ClientApp(configuration.LogicFactory, configuration.ActionCenter, pipeArgs, websocket);
            var run = Task.Run(client.Run);

            Stream stream = null;
            if (websocket)
            {
                StandIns.WaitFor(() =>
                {
                    try
                    {
                        stream = new TcpClient("127.0.0.1", 47123).GetStream();
                    }
                    catch (SocketException)
                    {
                    }

                    return stream != null;
                }, 5);
            }
            else
            {
                var pipe = new NamedPipeClientStream(".", "evsatix.ui." + pipeArgs, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(5000);
                stream = pipe;
            }

            var ui = new Ui();
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            rpc.AddLocalRpcTarget(ui);
            rpc.StartListening();
            rpc.InvokeAsync("ready").Wait();
            return (rpc, ui, run);
        }

        private static JObject Call(JsonRpc rpc, string method, params object[] arguments) => rpc.InvokeAsync<JObject>(method, arguments).Result;

        private void SignIn(JsonRpc rpc, Ui ui)
        {
            Assert.True((bool)Call(rpc, "setProfile", _standIns.ProfileLink)["success"]);
            Assert.True(StandIns.WaitFor(ui.Shows("CredentialsLoginAction")), ui.State.ToString());
            Assert.True((bool)Call(rpc, "loginCredentials", "bob", "pass")["success"]);
            Assert.True(StandIns.WaitFor(() => (string)ui.State["status"] == "ConnectedAll"), ui.State.ToString());
        }

        [Fact]
        public void UiSignsInAndOutThroughTheClient()
        {
            _standIns.StartDriver("{}");
            var (rpc, ui, run) = StartClient(false);

            SignIn(rpc, ui);
            Assert.Equal("100.64.0.2", (string)ui.State["session"]["ip4"]);

            rpc.InvokeAsync("logout").Wait();
            Assert.True(StandIns.WaitFor(() => _standIns.Output.Contains("driver: logout") && ui.Shows("CredentialsLoginAction")()), ui.State.ToString());
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));
        }

        [Fact]
        public void UiConnectsOverTheLoopbackSocket()
        {
            var (rpc, ui, run) = StartClient(true);

            Assert.True(StandIns.WaitFor(() => (string)ui.State["view"] != null), ui.State.ToString());
            Assert.True((bool)Call(rpc, "setProfile", _standIns.ProfileLink)["success"]);
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));

            // the same socket communication towards a loopback port where nothing listens
            Assert.Throws<IOException>(() => new SocketCommunication(new Uri("tcp://127.0.0.1:47124"), 5, "refused").Connect());
        }

        [Fact]
        public void GatewayAppsReachTheUiAndTheirRemediesComeBack()
        {
            // The wiki app is a local script: the client opens it in its own session
            var opened = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(opened + ".sh", $"#!/bin/sh\ntouch {opened}\n");
            Process.Start("chmod", $"+x {opened}.sh").WaitForExit();
            _standIns.StartDriver("{\"gw-a1\": {\"notifications\": [{\"method\": \"app-update\", \"params\": {" +
                                  $"\"wiki\": {{\"displayName\": \"Wiki\", \"uri\": \"{opened}.sh\"}}," +
                                  "\"payroll\": {\"displayName\": \"Payroll\", \"uri\": \"https://payroll.evsatix.test\", \"blocked\": true, \"remedies\": " +
                                  "[{\"type\": \"Reason\", \"active\": true, \"params\": {\"actionIdentifier\": \"payroll-why\", \"message\": \"Why?\"}}]}}}]}}");
            var (rpc, ui, run) = StartClient(false);
            SignIn(rpc, ui);

            Assert.True(StandIns.WaitFor(() => ui.State["appShortcuts"]?.ToString().Contains("site-a/payroll") == true), ui.State.ToString());
            Assert.Contains("site-a/wiki", ui.State["appShortcuts"].ToString());
            Assert.True((bool)Call(rpc, "appTriggered", "site-a/payroll")["success"]);
            Assert.True(StandIns.WaitFor(ui.Shows("payroll-why")), ui.State.ToString());
            Assert.True((bool)Call(rpc, "respondReason", "payroll-why", "month end")["success"]);
            Assert.True(StandIns.WaitFor(() => !ui.Shows("payroll-why")()), ui.State.ToString());
            Assert.True((bool)Call(rpc, "appTriggered", "site-a/wiki")["success"]);
            Assert.True(StandIns.WaitFor(() => File.Exists(opened)));
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));
        }

        [Fact]
        public void UiMistakesAreAnsweredWithTheirError()
        {
            var (rpc, ui, run) = StartClient(false);

            Assert.Contains("Invalid profile link", (string)Call(rpc, "setProfile", "not a link")["error"]);
            Assert.Equal("No pending CredentialsLoginAction", (string)Call(rpc, "loginCredentials", "bob", "pass")["error"]);
            Assert.Equal("No pending ReasonAction with id 'nope'", (string)Call(rpc, "respondReason", "nope", "x")["error"]);
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));
        }

        [Fact]
        public void LimitedListenerRefusesMainConnectionCalls()
        {
            // PLAP's per-user listener (evsatix.plap.ui) serves the limited RPC: its connections are not the main one
            var pipeName = "evsatix.test." + Guid.NewGuid().ToString("N");
            var configuration = new ClientApplication(new ClientOptions()).CreateConfiguration();
            using var listener = new PipeServiceListenerFactory(pipeName, false, configuration.ActionCenter, pipeName, true).CreateServiceListener();
            listener.Start();
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(pipe, pipe, new JsonMessageFormatter()));
            rpc.StartListening();

            // One for another account refuses this one's UI, and goes on checking the connections after it
            using var other = new PipeServiceListener(configuration.ActionCenter, pipeName + ".other", false, pipeName, true, "nobody");
            other.Start();
            for (var i = 0; i < 2; i++)
            {
                using var refusedPipe = new NamedPipeClientStream(".", pipeName + ".other", PipeDirection.InOut, PipeOptions.Asynchronous);
                refusedPipe.Connect(5000);
                refusedPipe.WriteByte(0);
                Assert.True(refusedPipe.ReadAsync(new byte[1], 0, 1).Wait(5000), $"connection {i} was not checked");
            }

            var refused = Assert.Throws<AggregateException>(() => Call(rpc, "setProfile", "https://localhost:4443/")).InnerException as RemoteInvocationException;
            Assert.Equal(-10, refused?.ErrorCode);
            Assert.True((bool)Call(rpc, "setLocale", "en")["success"]);
        }
    }
}
