// Stand-in for the native SDP proxy engine behind ProxyVpnDevice (SdpProxyWrapper's sdp_proxy_* library), not rebuilt here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Openssl;

namespace Shared.Proxy
{
    /// <summary>
    ///     Stand-in for the native SDP proxy engine behind ProxyVpnDevice: keeps the configuration it is given in memory;
    ///     sdp_proxy_run serves the HTTP proxy and the PAC script (the first free ports of their ranges) until
    ///     sdp_proxy_stop. Each gateway's tunnel is read: control packets (type 250) go to its control callback, its end
    ///     to its close callback. A proxied HTTP request whose host is in a Site's routes goes through that Site's
    ///     tunnel as one packet of the stand-in's own type 1 (id, "host:port" line, request) and the gateway's type 1
    ///     packet with that id is the answer (the native engine carries IP packets instead). Other hosts get 502.
    ///     The PAC script (routes through the proxy, else the default proxy, the previous PAC script or DIRECT) is
    ///     announced to the PAC callback whenever a route is added.
    /// </summary>
    public static class SdpProxyWrapper
    {
        public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
        public delegate void VpnCloseCallback(long id, IntPtr param);
        public delegate void ProxyLogCallback(string message, int level);
        public delegate void ProxyErrorCallback(string message, IntPtr param);
        public delegate void ProxyPacCallback(string pacurl);

        private static readonly ConcurrentDictionary<IntPtr, Proxy> Proxies = new ConcurrentDictionary<IntPtr, Proxy>();
        private static long _lastId;

        private class Gateway
        {
            public string Name, Ip4, Ip6;
            public IntPtr TunnelContext;
            public VpnCtrlCallback CtrlCallback;
            public VpnCloseCallback CloseCallback;
            public IntPtr CtrlParam, CloseParam;
        }

        private class Proxy
        {
            public string ListenHost, PacListenHost, PacScript, DefaultProxy, DnsServers, DnsSearchDomains;
            public ushort ListenPort, PacListenPort;
            public sbyte MaxListenPorts, MaxPacListenPorts;
            public ProxyLogCallback LogCallback;
            public int LogLevel;
            public ProxyErrorCallback ErrorCallback;
            public IntPtr ErrorParam;
            public ProxyPacCallback PacCallback;
            public readonly Dictionary<long, Gateway> Gateways = new Dictionary<long, Gateway>();
            public readonly List<(string Address, string Prefix, long SiteId, bool Excluded)> Routes = new List<(string, string, long, bool)>();
            public readonly List<string> DnsServerList = new List<string>();
            public readonly List<string> SearchDomainList = new List<string>();
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
            public TcpListener ProxyListener, PacListener;
            public string PacUrl;
        }

        private const byte DataPacket = 1;
        private static readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> Exchanges = new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
        private static int _lastExchange;

        private static void With(IntPtr proxyPtr, Action<Proxy> action)
        {
            if (Proxies.TryGetValue(proxyPtr, out var proxy))
            {
                lock (proxy)
                {
                    action(proxy);
                }
            }
        }

        public static IntPtr sdp_proxy_new()
        {
            var proxyPtr = new IntPtr(Interlocked.Increment(ref _lastId));
            Proxies[proxyPtr] = new Proxy();
            return proxyPtr;
        }

        public static void sdp_proxy_set_listen_host(IntPtr proxyPtr, string listenHost) => With(proxyPtr, p => p.ListenHost = listenHost);

        public static void sdp_proxy_set_pac_listen_host(IntPtr proxyPtr, string listenHost) => With(proxyPtr, p => p.PacListenHost = listenHost);

        public static void sdp_proxy_set_listen_port_range(IntPtr proxyPtr, ushort listenPort, sbyte maxListenPorts) =>
            With(proxyPtr, p => (p.ListenPort, p.MaxListenPorts) = (listenPort, maxListenPorts));

        public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxyPtr, ushort listenPacScriptPort, sbyte maxListenPorts) =>
            With(proxyPtr, p => (p.PacListenPort, p.MaxPacListenPorts) = (listenPacScriptPort, maxListenPorts));

        public static void sdp_proxy_set_logcallback(IntPtr proxyPtr, ProxyLogCallback callback, int logLevel) =>
            With(proxyPtr, p => (p.LogCallback, p.LogLevel) = (callback, logLevel));

        public static void sdp_proxy_set_errorcallback(IntPtr proxyPtr, ProxyErrorCallback callback, IntPtr param) =>
            With(proxyPtr, p => (p.ErrorCallback, p.ErrorParam) = (callback, param));

        public static void sdp_proxy_set_paccallback(IntPtr proxyPtr, ProxyPacCallback proxyPacCallback) => With(proxyPtr, p => p.PacCallback = proxyPacCallback);

        public static void sdp_proxy_set_current_pac_script(IntPtr proxyPtr, string script) => With(proxyPtr, p => p.PacScript = script);

        public static void sdp_proxy_set_default_proxy(IntPtr proxyPtr, string proxy) => With(proxyPtr, p => p.DefaultProxy = proxy);

        public static void sdp_proxy_add_dns_server(IntPtr proxyPtr, string dns) => With(proxyPtr, p => p.DnsServerList.Add(dns));

        public static void sdp_proxy_add_dns_search_domain(IntPtr proxyPtr, string dnss) => With(proxyPtr, p => p.SearchDomainList.Add(dnss));

        public static void sdp_proxy_setup_dns_rewriter(IntPtr proxyPtr, string dnsServersStr, string dnsSearchDomainsStr) =>
            With(proxyPtr, p => (p.DnsServers, p.DnsSearchDomains) = (dnsServersStr, dnsSearchDomainsStr));

        public static long sdp_proxy_add_gateway(IntPtr proxyPtr, string name, string ip4, string ip6, IntPtr tunnelContext,
            VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
        {
            var id = Interlocked.Increment(ref _lastId);
            var gateway = new Gateway
            {
                Name = name, Ip4 = ip4, Ip6 = ip6, TunnelContext = tunnelContext, CtrlCallback = ctrlCallback,
                CtrlParam = ctrlParam, CloseCallback = closeCallback, CloseParam = closeParam
            };
            With(proxyPtr, p => p.Gateways[id] = gateway);
            new Thread(() => ReadTunnel(proxyPtr, id, gateway)) { IsBackground = true }.Start();
            return id;
        }

        public static void sdp_proxy_del_gateway(IntPtr proxyPtr, long proxySiteId) => With(proxyPtr, p =>
        {
            p.Gateways.Remove(proxySiteId);
            p.Routes.RemoveAll(r => r.SiteId == proxySiteId);
        });

        public static void sdp_proxy_add_route(IntPtr proxyPtr, string address, string prefix, long siteId)
        {
            With(proxyPtr, p => p.Routes.Add((address, prefix, siteId, false)));
            AnnouncePac(proxyPtr);
        }

        public static void sdp_proxy_add_excluded_route(IntPtr proxyPtr, string address, string prefix, long siteId) =>
            With(proxyPtr, p => p.Routes.Add((address, prefix, siteId, true)));

        public static void sdp_proxy_del_route(IntPtr proxyPtr, string address, string prefix, long siteId) =>
            With(proxyPtr, p => p.Routes.RemoveAll(r => r == (address, prefix, siteId, false)));

        public static void sdp_proxy_reset(IntPtr proxyPtr) => With(proxyPtr, p =>
        {
            p.Gateways.Clear();
            p.Routes.Clear();
            p.DnsServerList.Clear();
            p.SearchDomainList.Clear();
            p.DnsServers = p.DnsSearchDomains = null;
        });

        public static int sdp_proxy_run(IntPtr proxyPtr)
        {
            if (!Proxies.TryGetValue(proxyPtr, out var proxy))
            {
                return -1;
            }

            proxy.ProxyListener = Listen(proxy.ListenHost, proxy.ListenPort, proxy.MaxListenPorts, client => Forward(proxy, client));
            proxy.PacListener = Listen(proxy.PacListenHost, proxy.PacListenPort, proxy.MaxPacListenPorts, client => ServePac(proxy, client));
            proxy.PacUrl = $"http://{proxy.PacListenHost}:{((IPEndPoint)proxy.PacListener.LocalEndpoint).Port}/proxy.pac";
            proxy.LogCallback?.Invoke($"HTTP proxy on {proxy.ProxyListener.LocalEndpoint}, PAC script at {proxy.PacUrl}", (int)Debug.LogLevel.Info);
            proxy.Stopped.Wait();
            proxy.ProxyListener.Stop();
            proxy.PacListener.Stop();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxyPtr) => With(proxyPtr, p => p.Stopped.Set());

        public static void sdp_proxy_free(IntPtr proxyPtr) => Proxies.TryRemove(proxyPtr, out _);

        private static void AnnouncePac(IntPtr proxyPtr)
        {
            if (Proxies.TryGetValue(proxyPtr, out var proxy) && proxy.PacUrl != null)
            {
                proxy.PacCallback?.Invoke(proxy.PacUrl);
            }
        }

        // The first port of the range that is free; each connection is served on a thread of its own.
        private static TcpListener Listen(string host, ushort port, sbyte count, Action<TcpClient> serve)
        {
            var address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            for (var i = 0; ; i++)
            {
                var listener = new TcpListener(address, port + i);
                try
                {
                    listener.Start();
                }
                catch (SocketException) when (i + 1 < count)
                {
                    continue;
                }

                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = listener.AcceptTcpClient();
                            new Thread(() =>
                            {
                                using (client)
                                {
                                    serve(client);
                                }
                            }) { IsBackground = true }.Start();
                        }
                    }
                    catch (SocketException)
                    {
                        // stopped
                    }
                }) { IsBackground = true }.Start();
                return listener;
            }
        }

        private static void ServePac(Proxy proxy, TcpClient client)
        {
            string script;
            lock (proxy)
            {
                var previous = proxy.PacScript?.Replace("FindProxyForURL", "PreviousFindProxyForURL");
                var fallback = proxy.DefaultProxy != null ? $"\"PROXY {proxy.DefaultProxy}\""
                    : previous != null ? "PreviousFindProxyForURL(url, host)" : "\"DIRECT\"";
                var routes = proxy.Routes.Where(r => !r.Excluded && !r.Address.Contains(":"))
                    .Select(r => $"  if (isInNet(ip, \"{r.Address}\", \"{Mask(r.Prefix)}\")) return \"PROXY {proxy.ListenHost}:{((IPEndPoint)proxy.ProxyListener.LocalEndpoint).Port}\";\n");
                script = $"function FindProxyForURL(url, host) {{\n  var ip = dnsResolve(host);\n{string.Concat(routes)}  return {fallback};\n}}\n{previous}";
            }

            var text = ReadHead(client.GetStream(), out _);
            Answer(client.GetStream(), text == null ? 400 : 200, script, "application/x-ns-proxy-autoconfig");
        }

        private static string Mask(string prefix)
        {
            var bits = int.Parse(prefix);
            var mask = bits == 0 ? 0u : uint.MaxValue << (32 - bits);
            return string.Join(".", new[] { 24, 16, 8, 0 }.Select(shift => (mask >> shift) & 0xFF));
        }

        // An absolute-URI request to a host in a Site's routes goes through the Site's tunnel.
        private static void Forward(Proxy proxy, TcpClient client)
        {
            var stream = client.GetStream();
            var head = ReadHead(stream, out var request);
            if (head == null || !Uri.TryCreate(head.Split(' ').ElementAtOrDefault(1), UriKind.Absolute, out var uri))
            {
                Answer(stream, 400, "Only absolute-URI requests are proxied.\n");
                return;
            }

            var address = IPAddress.TryParse(uri.Host, out var ip) ? ip : Dns.GetHostAddresses(uri.Host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            Gateway gateway = null;
            lock (proxy)
            {
                var route = proxy.Routes.Where(r => address != null && InRoute(address, r.Address, r.Prefix)).OrderByDescending(r => int.Parse(r.Prefix)).FirstOrDefault();
                if (route.Address != null && !route.Excluded)
                {
                    proxy.Gateways.TryGetValue(route.SiteId, out gateway);
                }
            }

            if (gateway == null)
            {
                Answer(stream, 502, $"{uri.Host} is not behind a Site (the stand-in forwards nothing else).\n");
                return;
            }

            var exchange = Interlocked.Increment(ref _lastExchange);
            var answer = Exchanges[exchange] = new TaskCompletionSource<byte[]>();
            var data = new MemoryStream();
            data.Write(new byte[] { DataPacket, 0, 0, 0 }, 0, 4);
            data.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(exchange)), 0, 4);
            var target = Encoding.ASCII.GetBytes($"{address}:{uri.Port}\n");
            data.Write(target, 0, target.Length);
            data.Write(request, 0, request.Length);
            var packet = data.ToArray();
            packet[2] = (byte)((packet.Length - 4) >> 8);
            packet[3] = (byte)(packet.Length - 4);
            proxy.LogCallback?.Invoke($"{head.Split('\r')[0]} through the tunnel of '{gateway.Name}'", (int)Debug.LogLevel.Info);
            if (OpenSslWrapper.shim_write(gateway.TunnelContext, packet, packet.Length, 5) == packet.Length && answer.Task.Wait(30000))
            {
                stream.Write(answer.Task.Result, 0, answer.Task.Result.Length);
            }
            else
            {
                Answer(stream, 504, $"No answer through the tunnel of '{gateway.Name}'.\n");
            }

            Exchanges.TryRemove(exchange, out _);
        }

        private static bool InRoute(IPAddress address, string network, string prefix)
        {
            var a = address.GetAddressBytes();
            var n = IPAddress.Parse(network).GetAddressBytes();
            var bits = int.Parse(prefix);
            if (a.Length != n.Length)
            {
                return false;
            }

            for (var i = 0; i < bits; i++)
            {
                if (((a[i / 8] ^ n[i / 8]) & (0x80 >> (i % 8))) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        // The request head (up to the empty line) as text, and the whole request with its Content-Length body.
        private static string ReadHead(Stream stream, out byte[] request)
        {
            var data = new MemoryStream();
            while (!Encoding.ASCII.GetString(data.ToArray()).EndsWith("\r\n\r\n"))
            {
                var octet = stream.ReadByte();
                if (octet < 0)
                {
                    request = null;
                    return null;
                }

                data.WriteByte((byte)octet);
            }

            var head = Encoding.ASCII.GetString(data.ToArray());
            var length = head.Split('\n').Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(line => int.Parse(line.Substring(15).Trim())).FirstOrDefault();
            var body = new byte[length];
            for (int read = 0, count; read < length; read += count)
            {
                count = stream.Read(body, read, length - read);
                if (count <= 0)
                {
                    break;
                }
            }

            data.Write(body, 0, length);
            request = data.ToArray();
            return head;
        }

        private static void Answer(Stream stream, int status, string text, string type = "text/plain")
        {
            var body = Encoding.UTF8.GetBytes(text);
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        // Packets: type, subtype, 16-bit length, payload. Ends when the tunnel does; a gateway still registered is closed.
        private static void ReadTunnel(IntPtr proxyPtr, long id, Gateway gateway)
        {
            var header = new byte[4];
            while (ReadFully(gateway.TunnelContext, header, 0, 4))
            {
                var packet = new byte[4 + ((header[2] << 8) | header[3])];
                Array.Copy(header, packet, 4);
                if (!ReadFully(gateway.TunnelContext, packet, 4, packet.Length - 4))
                {
                    break;
                }

                if (packet[0] == 250)
                {
                    var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
                    try
                    {
                        gateway.CtrlCallback(id, pinned.AddrOfPinnedObject(), packet.Length, gateway.CtrlParam);
                    }
                    finally
                    {
                        pinned.Free();
                    }
                }
                else if (packet[0] == DataPacket && packet.Length >= 8 && Exchanges.TryGetValue(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(packet, 4)), out var answer))
                {
                    answer.TrySetResult(packet.Skip(8).ToArray());
                }
            }

            var registered = false;
            With(proxyPtr, p => registered = p.Gateways.ContainsKey(id));
            if (registered)
            {
                gateway.CloseCallback(id, gateway.CloseParam);
            }
        }

        private static bool ReadFully(IntPtr tunnel, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var chunk = new byte[count];
                var read = OpenSslWrapper.shim_read(tunnel, chunk, count, 0);
                if (read <= 0)
                {
                    return false;
                }

                Array.Copy(chunk, 0, buffer, offset, read);
                offset += read;
                count -= read;
            }

            return true;
        }
    }
}
