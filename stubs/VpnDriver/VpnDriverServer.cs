// Stand-in for the EvsaTix VPN driver and the gateways behind it (a device and servers, not rebuilt here).
// It serves the `evsatixdriver` pipe with JSON-RPC lines, as the client's DriverVpnDevice and ControlChannelFactory
// talk to it: a driver connection deploys the Sites and gets their status back; a control channel connection
// opens one gateway and logs in there with the Controller's tokens, whose RS256 signatures it checks against the
// Controller's CA (ca.pem). What each gateway does comes from its JSON configuration (driver.json):
//   "down": true              the gateway cannot be reached (its Site is down, `open` fails)
//   "remedies": [{"method", "params", "claim"}]   (params: the one argument of the method) sent after each login/update-tokens while the claims token's
//                             "claims" lack "claim" (otp-authentication, password-authentication, reason, display-message);
//                             a reason remedy while the device claims (untrusted claims token) lack "reason", the user's answer
//   "notifications": [{"method", "params", "afterSeconds"}]   sent once a session, "$tokenId" in params is the
//                             session's claims token id (token-renewal-notification, token-revocation, session-removed, app-update)
//   "port": N                 the gateway's end of the proxy client's tunnels on 127.0.0.1:N (see GatewayTunnel.cs)
// It prints what it receives, the device claims of the untrusted claims token among it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace EvsaTixVpnDriver
{
    public sealed class VpnDriverServer : IDisposable
    {
        // The control channel error codes of the client's ControlChannelClient
        internal const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, UntrustedClaimsTokenInvalid = 9;

        private readonly string _pipeName;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<JsonRpc> _connections = new List<JsonRpc>();
        private NamedPipeServerStream _listening;
        private readonly List<System.Net.Sockets.TcpListener> _tunnels = new List<System.Net.Sockets.TcpListener>();

        public VpnDriverServer(string configurationFile, string pipeName = "evsatixdriver")
        {
            Configuration = JObject.Parse(File.ReadAllText(configurationFile));
            _pipeName = pipeName;
        }

        internal JObject Configuration { get; }

        internal JObject Deployment { get; set; }

        public void Start()
        {
            Task.Run(AcceptAsync);
            foreach (var gateway in (Configuration["gateways"] as JObject ?? new JObject()).Properties())
            {
                if (gateway.Value["port"] != null && gateway.Value["down"]?.Value<bool>() != true)
                {
                    _tunnels.Add(GatewayTunnel.Listen(this, gateway.Name, (int)gateway.Value["port"]));
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listening?.Dispose();
            _tunnels.ForEach(tunnel => tunnel.Stop());
            lock (_connections)
            {
                _connections.ForEach(connection => connection.Dispose());
            }
        }

        internal JObject Gateway(string name)
        {
            return Configuration["gateways"]?[name] as JObject ?? new JObject();
        }

        internal static void Print(string text)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
        }

        // The token's payload when the Controller signed it and it has not expired.
        internal JObject Verify(string token, int invalid, int expired)
        {
            var parts = token?.Split('.');
            if (parts?.Length != 3 || Decode(parts[0])["alg"]?.ToString() != "RS256")
            {
                throw Error(invalid, "The token is not signed.");
            }

            var pem = File.ReadAllText((string)Configuration["controllerCa"]);
            var der = Convert.FromBase64String(Regex.Match(pem, "-----BEGIN CERTIFICATE-----(.*?)-----END", RegexOptions.Singleline).Groups[1].Value);
            var key = (RSA)new X509Certificate2(der).PublicKey.Key;
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw Error(invalid, "The token is not signed by the Controller.");
            }

            var payload = Decode(parts[1]);
            if ((long?)payload["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                throw Error(expired, "The token has expired.");
            }

            return payload;
        }

        internal static JObject Decode(string part)
        {
            return JObject.Parse(Encoding.UTF8.GetString(Base64Url(part)));
        }

        internal static LocalRpcException Error(int code, string message)
        {
            Print($"  refused ({code}): {message}");
            return new LocalRpcException(message) { ErrorCode = code };
        }

        private static byte[] Base64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    _listening = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await _listening.WaitForConnectionAsync(_stop.Token);
                    var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(_listening, _listening, new JsonMessageFormatter()));
                    rpc.AddLocalRpcTarget(new Connection(this, rpc));
                    rpc.StartListening();
                    lock (_connections)
                    {
                        _connections.Add(rpc);
                    }
                }
                catch (Exception e) when (!_stop.IsCancellationRequested)
                {
                    Print($"{_pipeName}: {e.Message}");
                    await Task.Delay(1000);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private static void Main(string[] args)
        {
            using (var server = new VpnDriverServer(args.Length > 0 ? args[0] : "driver.json"))
            {
                server.Start();
                Print($"VPN driver stand-in serving the pipe '{server._pipeName}'; Controller CA: {server.Configuration["controllerCa"]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// One connection to the pipe: the driver's (get-api-version, deploy, logout) or one gateway's control channel.
    /// </summary>
    internal sealed class Connection
    {
        private readonly VpnDriverServer _server;
        private readonly JsonRpc _rpc;
        private string _gatewayName;
        private JObject _claims;
        private JObject _entitlement;
        private JObject _device;
        private int _session;

        // The gateway whose tunnel carries this control channel; none: the driver pipe's connection
        public string TunnelGateway { get; set; }

        public Connection(VpnDriverServer server, JsonRpc rpc)
        {
            _server = server;
            _rpc = rpc;
        }

        [JsonRpcMethod("get-api-version")]
        public int GetApiVersion()
        {
            VpnDriverServer.Print("driver: get-api-version");
            return 1;
        }

        [JsonRpcMethod("deploy")]
        public void Deploy(JObject deployment, string p12, string ca)
        {
            var vpnCertificate = new X509Certificate2(Convert.FromBase64String(p12), "");
            VpnDriverServer.Print($"driver: deploy {deployment.ToString(Formatting.None)}, VPN certificate '{vpnCertificate.Subject}'");
            _server.Deployment = deployment;

            var statuses = new JObject();
            foreach (var site in deployment["sites"])
            {
                var up = site["gateways"].FirstOrDefault(gateway => _server.Gateway((string)gateway["id"])["down"]?.Value<bool>() != true);
                statuses[(string)site["name"]] = new JObject
                {
                    ["status"] = up == null ? "down" : "up", ["gatewayId"] = up?["id"], ["host"] = up?["hostname"], ["protocolVersion"] = 1
                };
            }

            VpnDriverServer.Print($"driver: site-status {statuses.ToString(Formatting.None)}");
            _rpc.NotifyAsync("site-status", new JObject { ["statuses"] = statuses }, (string)_server.Configuration["ip4"], null);
        }

        [JsonRpcMethod("logout")]
        public void Logout(bool undeploy)
        {
            VpnDriverServer.Print($"driver: logout (undeploy: {undeploy})");
            _server.Deployment = null;
        }

        [JsonRpcMethod("open")]
        public void Open(string siteId, string gatewayName, string controlChannelUrl, int version)
        {
            VpnDriverServer.Print($"{gatewayName}: open control channel {controlChannelUrl} of site '{siteId}', version {version}");
            var deployed = TunnelGateway != null ? TunnelGateway == gatewayName : _server.Deployment?["sites"]?.Any(site => (string)site["name"] == siteId
                                                                    && site["gateways"].Any(gateway => (string)gateway["id"] == gatewayName)) == true;
            if (!deployed || _server.Gateway(gatewayName)["down"]?.Value<bool>() == true)
            {
                throw VpnDriverServer.Error(VpnDriverServer.InvalidMessage, deployed ? $"Gateway '{gatewayName}' is down." : $"Gateway '{gatewayName}' is not deployed.");
            }

            _gatewayName = gatewayName;
        }

        [JsonRpcMethod("login")]
        public bool Login(string claimsToken, string untrustedClaimsToken, string entitlementToken, int version)
        {
            if (_gatewayName == null)
            {
                throw VpnDriverServer.Error(VpnDriverServer.InvalidMessage, "The control channel is not open.");
            }

            _claims = null;
            var session = ++_session;
            Accept("login", claimsToken, untrustedClaimsToken, entitlementToken);
            foreach (var notification in _server.Gateway(_gatewayName)["notifications"] ?? new JArray())
            {
                Task.Delay(TimeSpan.FromSeconds((double?)notification["afterSeconds"] ?? 0)).ContinueWith(_ => Send(notification, session));
            }

            return true;
        }

        [JsonRpcMethod("update-tokens")]
        public bool UpdateTokens(string claimsToken, string untrustedClaimsToken, string entitlementToken, int version)
        {
            if (_claims == null)
            {
                throw VpnDriverServer.Error(VpnDriverServer.NoSession, "There is no session.");
            }

            Accept("update-tokens", claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }

        // Takes the tokens that are given (update-tokens may leave some out) and sends the remedies they lack.
        private void Accept(string method, string claimsToken, string untrustedClaimsToken, string entitlementToken)
        {
            var claims = claimsToken == null ? _claims : _server.Verify(claimsToken, VpnDriverServer.ClaimsTokenInvalid, VpnDriverServer.ClaimsTokenExpired);
            var entitlement = entitlementToken == null ? _entitlement
                : _server.Verify(entitlementToken, VpnDriverServer.EntitlementTokenInvalid, VpnDriverServer.EntitlementTokenExpired);
            if (entitlement?["siteInfo"]?["gateways"]?.Any(gateway => (string)gateway["name"] == _gatewayName) != true)
            {
                throw VpnDriverServer.Error(VpnDriverServer.EntitlementTokenInvalid, $"No entitlement token for gateway '{_gatewayName}'.");
            }

            JObject device = null;
            try
            {
                device = untrustedClaimsToken == null ? null : VpnDriverServer.Decode(untrustedClaimsToken.Split('.')[1]);
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is IndexOutOfRangeException)
            {
                throw VpnDriverServer.Error(VpnDriverServer.UntrustedClaimsTokenInvalid, "The device claims cannot be read.");
            }

            _claims = claims;
            _entitlement = entitlement;
            _device = device ?? _device;
            VpnDriverServer.Print($"{_gatewayName}: {method} of '{claims["username"]}' [{claims["tokenId"]}], claims {claims["claims"]?.ToString(Formatting.None)}, " +
                                  $"entitlements {entitlement["siteEntitlements"]?.ToString(Formatting.None)}");
            if (device != null)
            {
                VpnDriverServer.Print($"{_gatewayName}: device claims {device.ToString(Formatting.None)}");
            }

            foreach (var remedy in _server.Gateway(_gatewayName)["remedies"] ?? new JArray())
            {
                if ((string)remedy["method"] == "reason" ? _device?["reason"] == null : claims["claims"]?[(string)remedy["claim"]] == null)
                {
                    var session = _session;
                    Task.Run(() => Send(remedy, session));
                }
            }
        }

        // Sends the notification unless its session has ended.
        private void Send(JToken notification, int session)
        {
            var claims = _claims;
            if (_session != session || claims == null)
            {
                return;
            }

            var method = (string)notification["method"];
            var parameters = JToken.Parse(notification["params"].ToString().Replace("$tokenId", (string)claims["tokenId"]));
            VpnDriverServer.Print($"{_gatewayName}: -> {method} {parameters.ToString(Formatting.None)}");
            if (method == "session-removed")
            {
                _claims = null;
            }

            _rpc.NotifyAsync(method, new object[] { parameters });
        }
    }
}
