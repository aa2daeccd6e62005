// Stand-in for the native SDP proxy engine behind ProxyVpnDevice (SdpProxyWrapper's sdp_proxy_* library), not rebuilt here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Shared.Proxy
{
    /// <summary>
    ///     Stand-in for the native SDP proxy engine behind ProxyVpnDevice: keeps the configuration it is given in memory,
    ///     neither listens nor forwards traffic; sdp_proxy_run blocks until sdp_proxy_stop.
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
        }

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
            With(proxyPtr, p => p.Gateways[id] = new Gateway
            {
                Name = name, Ip4 = ip4, Ip6 = ip6, TunnelContext = tunnelContext, CtrlCallback = ctrlCallback,
                CtrlParam = ctrlParam, CloseCallback = closeCallback, CloseParam = closeParam
            });
            return id;
        }

        public static void sdp_proxy_del_gateway(IntPtr proxyPtr, long proxySiteId) => With(proxyPtr, p =>
        {
            p.Gateways.Remove(proxySiteId);
            p.Routes.RemoveAll(r => r.SiteId == proxySiteId);
        });

        public static void sdp_proxy_add_route(IntPtr proxyPtr, string address, string prefix, long siteId) =>
            With(proxyPtr, p => p.Routes.Add((address, prefix, siteId, false)));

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

            proxy.Stopped.Wait();
            return 0;
        }

        public static void sdp_proxy_stop(IntPtr proxyPtr) => With(proxyPtr, p => p.Stopped.Set());

        public static void sdp_proxy_free(IntPtr proxyPtr) => Proxies.TryRemove(proxyPtr, out _);
    }
}
