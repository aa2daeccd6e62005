using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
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
        }

        [Fact]
        public void UiSignsInAndOutThroughTheClient()
        {
            _standIns.StartDriver("{}");
            var pipeArgs = Guid.NewGuid().ToString("N");
            var configuration = new ClientApplication(new ClientOptions()).CreateConfiguration();
            var client = new ClientApp(configuration.LogicFactory, configuration.ActionCenter, pipeArgs, false);
            var run = Task.Run(client.Run);

            var pipe = new NamedPipeClientStream(".", "evsatix.ui." + pipeArgs, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            var ui = new Ui();
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(pipe, pipe, new JsonMessageFormatter()));
            rpc.AddLocalRpcTarget(ui);
            rpc.StartListening();
            string Status() => (string)ui.State["status"];
            bool LoginAsked() => ui.State["actions"]?.ToString().Contains("CredentialsLoginAction") == true;

            rpc.InvokeAsync("ready").Wait();
            Assert.True((bool)rpc.InvokeAsync<JObject>("setProfile", _standIns.ProfileLink).Result["success"]);
            Assert.True(StandIns.WaitFor(LoginAsked), ui.State.ToString());
            Assert.True((bool)rpc.InvokeAsync<JObject>("loginCredentials", "bob", "pass").Result["success"]);
            Assert.True(StandIns.WaitFor(() => Status() == "ConnectedAll"), ui.State.ToString());
            Assert.Equal("100.64.0.2", (string)ui.State["session"]["ip4"]);

            rpc.InvokeAsync("logout").Wait();
            Assert.True(StandIns.WaitFor(() => _standIns.Output.Contains("driver: logout") && LoginAsked()), ui.State.ToString());
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));
        }
    }
}
