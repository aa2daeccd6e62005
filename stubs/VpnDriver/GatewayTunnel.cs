// The gateway side of the proxy client's tunnels (part of the VPN driver and gateways stand-in): a gateway with
// "port" in driver.json listens on 127.0.0.1:port with TLS 1.2, the Controller stand-in's server.p12 (next to
// controllerCa) and client certificates issued by the Controller's CA. A tunnel carries packets of type, subtype,
// 16-bit length and payload. The gateway sends READY, RULES and a PING; it answers the control channel's JSON-RPC
// packets (zlib or plain) as its pipe connection does, and a proxied HTTP request (the SdpProxy stand-in's type 1)
// with a text that names the request and its target.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace EvsaTixVpnDriver
{
    internal static class GatewayTunnel
    {
        private const byte Control = 250, Ready = 0, Ping = 2, Pong = 3, Rules = 4, JsonRpcPacket = 7, Data = 1;

        public static TcpListener Listen(VpnDriverServer server, string name, int port)
        {
            var directory = Path.GetDirectoryName((string)server.Configuration["controllerCa"]);
            var certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(directory, "server.p12")), "evsatix-controller");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(server, name, client, certificate));
                }
            });
            return listener;
        }

        private static void Serve(VpnDriverServer server, string name, TcpClient client, X509Certificate2 certificate)
        {
            var pem = File.ReadAllText((string)server.Configuration["controllerCa"]);
            var ca = new X509Certificate2(Convert.FromBase64String(Regex.Match(pem, "-----BEGIN CERTIFICATE-----(.*?)-----END", RegexOptions.Singleline).Groups[1].Value));
            using (client)
            using (var tls = new SslStream(client.GetStream(), false, (sender, presented, chain, errors) => IssuedBy(presented, ca)))
            {
                try
                {
                    tls.AuthenticateAsServer(certificate, true, SslProtocols.Tls12, false);
                }
                catch (Exception e)
                {
                    VpnDriverServer.Print($"{name}: tunnel refused: {e.GetBaseException().Message}");
                    return;
                }

                VpnDriverServer.Print($"{name}: tunnel of '{tls.RemoteCertificate.Subject}'");
                var (rpcSide, tunnelSide) = FullDuplexStream.CreatePair();
                using (var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(rpcSide, rpcSide, new JsonMessageFormatter())))
                {
                    rpc.AddLocalRpcTarget(new Connection(server, rpc) { TunnelGateway = name });
                    rpc.StartListening();
                    var write = new object();
                    Task.Run(() =>
                    {
                        var lines = new StreamReader(tunnelSide, new UTF8Encoding(false));
                        for (var line = lines.ReadLine(); line != null; line = lines.ReadLine())
                        {
                            Send(tls, write, Control, JsonRpcPacket, new byte[] { 0 }.Concat(Encoding.UTF8.GetBytes(line)).ToArray());
                        }
                    });

                    Send(tls, write, Control, Ready, new byte[0]);
                    Send(tls, write, Control, Rules, new byte[0]);
                    Send(tls, write, Control, Ping, BitConverter.GetBytes(Environment.TickCount));
                    Receive(tls, write, name, tunnelSide);
                }
            }

            VpnDriverServer.Print($"{name}: tunnel closed");
        }

        private static bool IssuedBy(X509Certificate presented, X509Certificate2 ca)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(ca);
                return presented != null && chain.Build(new X509Certificate2(presented)) && chain.ChainElements.Count == 2
                       && chain.ChainElements[1].Certificate.Thumbprint == ca.Thumbprint;
            }
        }

        private static void Receive(SslStream tls, object write, string name, Stream rpc)
        {
            var header = new byte[4];
            while (ReadFully(tls, header))
            {
                var payload = new byte[(header[2] << 8) | header[3]];
                if (!ReadFully(tls, payload))
                {
                    return;
                }

                if (header[0] == Control && header[1] == JsonRpcPacket && payload.Length > 1)
                {
                    var text = payload[0] == 2
                        ? new StreamReader(new DeflateStream(new MemoryStream(payload, 3, payload.Length - 3), CompressionMode.Decompress)).ReadToEnd()
                        : Encoding.UTF8.GetString(payload, 1, payload.Length - 1);
                    var line = Encoding.UTF8.GetBytes(text + "\n");
                    rpc.Write(line, 0, line.Length);
                    rpc.Flush();
                }
                else if (header[0] == Control && header[1] == Pong)
                {
                    VpnDriverServer.Print($"{name}: PONG");
                }
                else if (header[0] == Data && payload.Length > 4)
                {
                    var request = Encoding.ASCII.GetString(payload, 4, payload.Length - 4).Split('\n');
                    VpnDriverServer.Print($"{name}: HTTP to {request[0]} through the tunnel: {request[1].TrimEnd('\r')}");
                    var body = $"{name} got '{request[1].TrimEnd('\r')}' for {request[0]}\n";
                    var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
                    Send(tls, write, Data, 0, payload.Take(4).Concat(answer).ToArray());
                }
            }
        }

        private static void Send(SslStream tls, object write, byte type, byte subtype, byte[] payload)
        {
            var packet = new byte[] { type, subtype, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray();
            lock (write)
            {
                tls.Write(packet, 0, packet.Length);
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
