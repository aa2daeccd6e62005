using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Vpn;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using StreamJsonRpc;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// S4: the proxy client as the proxy build's `client -u` joins it (ProxyVpnDevice with WindowsProxyAutoConfig in
    /// place of the driver), its Sites' tunnels ended by the gateway stand-in.
    /// </summary>
    [Collection(nameof(HeadlessService))]
    public sealed class ProxyClientJobTests : IDisposable
    {
        private const string InternetSettings = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private readonly StandIns _standIns = new StandIns();

        // The user's own settings: a PAC script and a manual proxy per protocol, both on (connection flags 0x07)
        private const string UserSettings = "http://127.0.0.1:9/before.pac Int32:1 http=127.0.0.1:3999;https=127.0.0.1:3999 7";

        public void Dispose()
        {
            var settings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            settings.SetValue("AutoConfigURL", "");
            settings.DeleteValue("ProxyEnable", false);
            settings.DeleteValue("ProxyServer", false);
            settings.DeleteSubKeyTree("Connections", false);
            _standIns.Dispose();
        }

        // AutoConfigURL, ProxyEnable's type and value, ProxyServer and the flags of DefaultConnectionSettings
        private static string Settings()
        {
            var proxyEnable = Registry.GetValue(InternetSettings, "ProxyEnable", null);
            var connection = (byte[])Registry.GetValue(InternetSettings + @"\Connections", "DefaultConnectionSettings", null);
            return $"{Registry.GetValue(InternetSettings, "AutoConfigURL", null)} {proxyEnable?.GetType().Name}:{proxyEnable} {Registry.GetValue(InternetSettings, "ProxyServer", null)} {connection?[8]}";
        }

        private sealed class Ui
        {
            public JObject State { get; private set; } = new JObject();

            [JsonRpcMethod("state", UseSingleObjectParameterDeserialization = true)]
            public void OnState(JObject state) => State = state;
        }

        [Fact]
        public void SitesComeUpThroughTunnelsAndThePacUrlIsRestored()
        {
            _standIns.StartDriver("{\"gw-a1\": {\"port\": 4501}, \"gw-b1\": {\"port\": 4502}}");
            Registry.SetValue(InternetSettings, "AutoConfigURL", "http://127.0.0.1:9/before.pac");
            Registry.SetValue(InternetSettings, "ProxyEnable", 1, RegistryValueKind.DWord);
            Registry.SetValue(InternetSettings, "ProxyServer", "http=127.0.0.1:3999;https=127.0.0.1:3999");
            Registry.SetValue(InternetSettings + @"\Connections", "DefaultConnectionSettings", new byte[] { 0x46, 0, 0, 0, 2, 0, 0, 0, 0x07, 0, 0, 0 });

            // as ClientApplication.CreateConfiguration does in the proxy build
            var configuration = new ClientApplication(new ProxyOptions()).CreateConfiguration();
            configuration.AppConfiguration.SecureStorage.Wipe();
            var device = new ProxyVpnDevice(new WindowsProxyAutoConfig());
            var logicFactory = new LogicFactory(configuration.AppConfiguration, new ProxyControlChannelFactory(device), configuration.ActionCenter,
                new NullVersionUpdateLogic(), ClientType.Client, false, device);
            var pipeArgs = Guid.NewGuid().ToString("N");
            var client = new ClientApp(logicFactory, configuration.ActionCenter, pipeArgs, false);
            var run = Task.Run(client.Run);

            var pipe = new NamedPipeClientStream(".", "evsatix.ui." + pipeArgs, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            var ui = new Ui();
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(pipe, pipe, new JsonMessageFormatter()));
            rpc.AddLocalRpcTarget(ui);
            rpc.StartListening();
            rpc.InvokeAsync("ready").Wait();
            Assert.True(rpc.InvokeAsync<JObject>("setProfile", _standIns.ProfileLink).Result["success"].Value<bool>());
            Assert.True(StandIns.WaitFor(() => ui.State["actions"]?.ToString().Contains("CredentialsLoginAction") == true), ui.State.ToString());
            rpc.InvokeAsync<JObject>("loginCredentials", "bob", "pass").Wait();

            Assert.True(StandIns.WaitFor(() => (string)ui.State["status"] == "ConnectedAll"), ui.State.ToString() + _standIns.Output);
            Assert.Contains("gw-a1: login of 'bob'", _standIns.Output);
            var pacUrl = (string)Registry.GetValue(InternetSettings, "AutoConfigURL", null);
            Assert.Matches("^http://localhost:[0-9]+/proxy.pac$", pacUrl);
            Assert.True(StandIns.WaitFor(() => Settings() == pacUrl + " Int32:0 http=127.0.0.1:3999;https=127.0.0.1:3999 5"), Settings());
            var pac = new WebClient().DownloadString(pacUrl.Replace("localhost", "127.0.0.1"));
            var proxy = pac.Split('"').First(part => part.StartsWith("PROXY ")).Substring(6).Replace("localhost", "127.0.0.1");
            Assert.Contains("isInNet(ip, \"10.20.0.0\", \"255.255.0.0\")", pac);
            var answer = new WebClient { Proxy = new WebProxy("http://" + proxy) }.DownloadString("http://10.20.0.10/wiki");
            Assert.Equal("gw-a1 got 'GET http://10.20.0.10/wiki HTTP/1.1' for 10.20.0.10:80\n", answer);

            rpc.InvokeAsync("logout").Wait();
            Assert.True(StandIns.WaitFor(() => _standIns.Output.Contains("gw-a1: tunnel closed")), _standIns.Output);
            Assert.True(StandIns.WaitFor(() => Settings() == UserSettings), Settings());
            rpc.InvokeAsync("quit").Wait();
            Assert.True(run.Wait(20000));
        }

        // A VPN certificate of bob's from the Controller stand-in, as the client gets it
        private static string VpnCertificate()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            var web = new WebClient();
            web.Headers["Api-Version"] = "4";
            web.Headers["Content-Type"] = "application/json";
            var claims = JObject.Parse(web.UploadString("https://localhost:4443/api/v1/authentication", "{\"providerName\": \"local\", \"username\": \"bob\", \"password\": \"pass\"}"));
            web.Headers["Authorization"] = "Bearer " + claims["claimsToken"];
            return (string)JObject.Parse(web.UploadString("https://localhost:4443/api/v1/certificates/vpn", "{}"))["certificate"];
        }

        [Fact]
        public void SiteFailsOverToAGatewayThatIsUpAndRefusesDtls()
        {
            _standIns.StartDriver("{\"gw-f1\": {\"port\": 4511, \"down\": true}, \"gw-f2\": {\"port\": 4512}}");
            var device = new ProxyVpnDevice(null, "localhost", 3150, 3199);
            var statuses = new JObject();
            device.OnSiteStatusChanged += (sites, ip4, ip6) =>
            {
                lock (statuses)
                {
                    sites.Statuses.ToList().ForEach(status => statuses[status.Key] = JObject.FromObject(status.Value));
                }
            };
            Func<string, int, string, JObject> gateway = (id, port, protocol) => new JObject { ["id"] = id, ["hostname"] = "127.0.0.1", ["port"] = port, ["protocol"] = protocol, ["weight"] = 1 };
            var deployment = new JObject
            {
                ["sites"] = new JArray(
                    new JObject { ["name"] = "site-f", ["ip4"] = "100.64.0.2", ["gateways"] = new JArray(gateway("gw-f1", 4511, "tls"), gateway("gw-f2", 4512, "tls")) },
                    new JObject { ["name"] = "site-d", ["ip4"] = "100.64.0.2", ["gateways"] = new JArray(gateway("gw-d", 4512, "dtls")) })
            };

            device.Deploy(deployment.ToString(), VpnCertificate(), File.ReadAllText("/tmp/evsatix-controller/ca.pem"));

            Func<string, string> status = site => { lock (statuses) { return statuses[site]?.ToString(); } };
            Assert.True(StandIns.WaitFor(() => status("site-f")?.Contains("\"up\"") == true), status("site-f"));
            Assert.Contains("\"gatewayId\": \"gw-f2\"", status("site-f"));
            Assert.True(StandIns.WaitFor(() => _standIns.Output.Contains("gw-f2: PONG")), _standIns.Output);
            Assert.Contains($"\"errorCode\": {(int)SslErrorCode.ERR_CONNECT_FAILED}", status("site-d"));
            Assert.DoesNotContain("gw-f1: tunnel", _standIns.Output);
            device.Logout();
        }

        [Fact]
        public void BadDeploymentsReturnAndControlMessagesReachTheirChannel()
        {
            var device = new ProxyVpnDevice(null, "localhost", 3160, 3210);
            var received = new List<JObject>();
            device.OnControlChannelMessageReceived += (site, json) => received.Add((JObject)json);
            Log.Logger = new ConsoleLog();
            try
            {
                device.Deploy("{}", "bob's VPN certificate", null);
            }
            finally
            {
                Log.Logger = null;
            }

            Assert.DoesNotContain("bob's VPN certificate", _standIns.Output);

            // the only site fails for good (no certificate in the CA text): Deploy returns
            var deployment = "{\"sites\": [{\"name\": \"site-x\", \"gateways\": [{\"id\": \"gw-x\", \"hostname\": \"127.0.0.1\", \"port\": 4519, \"protocol\": \"tls\", \"weight\": 1}]}]}";
            Assert.True(Task.Run(() => device.Deploy(deployment, "", "no certificate")).Wait(10000));

            // a control message over 64 KB in fragments as VpnProxySite.SendTo cuts them, the last one of 3 octets
            var data = Encoding.UTF8.GetBytes("{\"method\": \"note\", \"params\": [\"" + new string('x', 65498) + "\"]}");
            var proxySite = new VpnProxySite(new VpnSite { Name = "site-x" }, device);
            for (var pos = 0; pos < data.Length; pos += 65529)
            {
                int length = Math.Min(65529, data.Length - pos), remaining = data.Length - pos - length;
                var packet = new byte[] { 250, 8, (byte)((length + 6) >> 8), (byte)(length + 6), 7, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining }
                    .Concat(data.Skip(pos).Take(length)).ToArray();
                proxySite.HandleControlPacket(packet, packet.Length, true);
            }

            Assert.Equal(65498, ((string)received.Single()["params"][0]).Length);

            // two channels on the site: the first one's request id is the second one's id in the tunnel
            var lastId = (long)typeof(ProxyControlChannelFactory).GetField("_lastId", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var factory = new ProxyControlChannelFactory(device);
            var first = factory.Create().AsStream("first");
            var second = factory.Create().AsStream("second");
            Action<Stream, long> request = (channel, id) => Assert.Throws<IOException>(() => new StreamWriter(channel) { AutoFlush = true }
                .Write($"{{\"jsonrpc\": \"2.0\", \"method\": \"ping\", \"params\": {{\"siteId\": \"site-x\"}}, \"id\": {id}}}\n"));
            request(second, 1);
            request(first, lastId + 1);
            device.SendTo("site-x", $"{{\"jsonrpc\": \"2.0\", \"id\": {lastId + 2}, \"result\": \"first\"}}");
            device.SendTo("site-x", $"{{\"jsonrpc\": \"2.0\", \"id\": {lastId + 1}, \"result\": \"second\"}}");
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":\"second\"}", new StreamReader(second).ReadLine());
            device.Logout();
        }
    }
}
