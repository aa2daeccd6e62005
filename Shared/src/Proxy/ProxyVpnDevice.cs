/*
 * Runs a native SDP proxy through SdpProxyWrapper as an IVpnDevice and registers each connected
 * VPN site in it as a gateway. Traffic flows through the proxy rather than through WritePacket.
 * The constructor creates and configures the native proxy, captures the OS proxy settings and
 * starts a background thread that runs the proxy loop. Deploy parses a deployment and calls
 * Redeploy, which starts one connect thread per site through ReconnectSite; ConnectSite retries
 * until the site connects, then registers the gateway and its routes. Native callbacks come back
 * through static delegates carrying GCHandle pointers to the site or device, and the _redeploying
 * flag stops close callbacks from reconnecting during Deploy or Restart.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Vpn;

using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Shared.Utility.Json;

namespace Shared.Proxy
{
    /// <summary>
    /// Raised with the whole status collection plus the first non-null IPv4 and IPv6 taken from the
    /// deployment's sites.
    /// </summary>
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
    /// <summary>
    /// Raised by SendTo with the object parsed from a reply's JSON text.
    /// </summary>
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object json);
    /// <summary>
    /// Raised by SendToServer when the site's SendTo returns false.
    /// </summary>
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Holds one status entry per site name. It is locked on itself and handed to
        /// OnSiteStatusChanged subscribers.
        /// </summary>
        private readonly Sites _sites = new Sites();
        /// <summary>
        /// A null value means nothing is deployed; SetSiteStatus, Redeploy and ConnectSite all
        /// return early in that case.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// Keyed by site name, this holds only sites that connected and were registered in the
        /// native proxy. It also serves as its own lock object.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// True while Deploy or Restart runs; VpnProxySiteClose reads it through IsRedeploying and
        /// skips reconnecting.
        /// </summary>
        private bool _redeploying;

        /// <summary>
        /// Native proxy handle from sdp_proxy_new, passed to every wrapper call.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// Static because the static ProxyPacUpdated callback has no instance and must reach it.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// OS proxy settings captured at construction; Logout writes them back.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig;

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        /// <summary>
        /// Holding the callbacks in static fields keeps the delegates handed to native code from
        /// being garbage collected while the proxy still calls them.
        /// </summary>
        static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        /// <summary>
        /// The raw deployment inputs from the last Deploy. They let an identical Deploy return
        /// early, and _p12 and _ca are passed to every site.Connect.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private readonly object _redeployLock = new object();
        /// <summary>
        /// Volatile so that connect loops on other threads see Logout's false without delay.
        /// </summary>
        private volatile bool _keepConnecting = true;
        /// <summary>
        /// Count of connect threads in flight, changed with Interlocked in ReconnectSite; Redeploy
        /// polls it while waiting.
        /// </summary>
        private int _connectingSites;


        private string _ip4;
        private string _ip6;
        /// <summary>
        /// Set only by SdpProxyLoop while sdp_proxy_run executes; the finalizer checks it before
        /// stopping the loop.
        /// </summary>
        private bool _proxyRunning;

        private const string _debugName = "VPN Proxy";
        public string Ip6 => _ip6;

        public string Ip4 => _ip4;
        public bool IsRedeploying => _redeploying;

        /// <summary>
        /// Both listeners get the start port and the same maxListenPorts count, for example 3128
        /// and 3198 each with 10. The PAC port also builds the self-URL check below.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // This handle lets the native error callback carry a pointer back to this instance as
            // its parameter.
            var thisObj = GCHandle.Alloc(this);
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current log level is passed as an int, and ProxyLog casts it back to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisObj));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":" + listenPacScriptPort + "/"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // The native proxy receives the PAC script built from the existing OS configuration.
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentOsProxyConfig.GetProxyAutoConfigScript());

            // An upstream default proxy is set only when the HTTP proxy is enabled and is the
            // single configured proxy, written as "server:port".
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                //proxying for specific services is not supported
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            Log.Info("Running EvsaTix Sdp Proxy");
            // IsBackground keeps the blocking native loop from holding the process open at exit.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Tears down only when the loop is still running: it stops the native loop, waits for its
        /// thread to finish, then frees the handle.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        /// <summary>
        /// Called by the native proxy for a control packet on a site tunnel. The param is the
        /// GCHandle that ConnectSite allocated for that site, and the len native bytes are copied
        /// into a managed array before the site handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var proxySiteAddr = GCHandle.FromIntPtr(param);
            var site = (VpnProxySite)proxySiteAddr.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] buffer = new byte[len];
            Marshal.Copy(buf, buffer, 0, len);
            site.HandleControlPacket(buffer, len, true);
        }

        /// <summary>
        /// Native close callback whose param is the device's GCHandle. The closed site is found by
        /// its native id, and it is reconnected unless a redeploy is running or the id matches no
        /// registered site.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var thisHandle = GCHandle.FromIntPtr(param);
                var proxy = (ProxyVpnDevice)thisHandle.Target;
                var siteVpnClosed = proxy.GetProxySiteByVpnId(id);
                if (!proxy.IsRedeploying && siteVpnClosed != null)
                {
                    Log.Info("Vpn Site '" + siteVpnClosed.Name + "' closed. Reconnecting.");
                    proxy.ReconnectSite(siteVpnClosed);
                }
            }
        }
        /// <summary>
        /// The param is not used; only the message is logged.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// Maps the native integer level back to LogLevel. A null message logs as empty, and an
        /// unknown level is logged as a warning that includes the text.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// When the native proxy publishes a PAC URL, the OS proxy config is replaced with one that
        /// only enables that auto-config URL. A null or empty URL leaves the OS settings untouched.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _proxyAutoConfig.SetOsProxyConfig(new OsProxyConfig()
                { AutoConfigUrl = pacurl, IsAutoConfigUrlEnabled = true });
            }
        }

        /// <summary>
        /// Linear scan under the map lock. It returns null when no registered site has that native
        /// id, as after Logout clears the map.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var vpnProxyEntry in _vpnProxySites)
                {
                    var vpnProxySite = vpnProxyEntry.Value;
                    if (vpnProxySite.ProxySiteId == id)
                    {
                        return vpnProxySite;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Packets do not pass through this device, so this only logs and always returns true.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Updates are ignored while no deployment exists. ConvertToSiteStatus can yield several
        /// entries; each one overwrites its name's status, and the event fires once under the
        /// _sites lock.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            if (_vpnDeployment == null)
            {
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                var conversionResult = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, error, protocolVersion);
                foreach (var statusEntry in conversionResult)
                {
                    var siteName = statusEntry.Key;
                    var siteStatus = statusEntry.Value;
                    _sites.Statuses[siteName] = siteStatus;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Returns without work when any input is null, when all three strings match the current
        /// ones, or when the parsed deployment equals the current deployment. Otherwise it stores
        /// the inputs and rebuilds, clearing _redeploying in finally even if Redeploy throws.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment: the deployment, VPN certificate or CA certificate is missing");
                return;
            }

            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }

            var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson, null);

            if (deployment.Equals(_vpnDeployment))
            {
                return;
            }

            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;

                Redeploy(true);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Only the logged copy has claimsToken, entitlementToken and untrustedClaimsToken
            // values masked; for example, "claimsToken":"abc" becomes "claimsToken":"*". The
            // unmasked contract.Message is what gets sent.
            var msg = Serializer.ToJson(contract);
            // logging, remove keys
            var safeMsg = Regex.Replace(msg, (@"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*"""), @"""$1"":""*""");

            var result = false;
            // contract.SiteId must be a registered site, or the Dictionary indexer throws
            // KeyNotFoundException.
            lock (_vpnProxySites)
            {
                var proxyVpnSite = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + proxyVpnSite.Name + " : " + safeMsg);
                result = proxyVpnSite.SendTo(Serializer.ToJson(contract.Message), true);
            }

            // The error event is raised after the lock is released.
            if (!result)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Parses the reply text with Json.NET and forwards the resulting object to subscribers
        /// with its site name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var jobj = JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, jobj);
        }

        /// <summary>
        /// The check and the set of _redeploying share one lock, so a second Restart returns while
        /// one is in flight. The work runs on a new thread, so the method returns at once.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }

            var th = new Thread(() =>
            {
                try
                {
                    // With undeploy false, Logout skips its whole teardown block and only logs.
                    // The next step, Redeploy(false), keeps the existing statuses and reconnects
                    // every site.
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            th.Start();
        }

        /// <summary>
        /// Full teardown happens only when undeploy is true and a deployment exists. It restores
        /// the OS proxy settings, clears the stored inputs and IPs, stops reconnecting and
        /// unregisters every deployed site found in the map.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                Log.Info("Restoring OS Proxy Settings: Proxy Auto Config Url: '" + _currentOsProxyConfig.AutoConfigUrl + "'");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);

                var deployment = _vpnDeployment;
                // Clearing the deployment first makes connect threads that start now abort, and
                // makes SetSiteStatus ignore late updates.
                _vpnDeployment = null;

                _p12 = null;
                _ca = null;
                _jsonDeployment = null;

                _ip4 = null;
                _ip6 = null;
                // Stops the retry loops in ConnectSite and turns ReconnectSite calls from close
                // callbacks into no-ops.
                _keepConnecting = false;
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                // The gateway is removed from the native proxy before the site
                                // logs out and its tunnel closes, so the proxy stops routing
                                // through a tunnel that is being closed.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500); //we need to wait unregister has been completed in SdpProxy
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // Subscribers see the disconnected statuses with null IPs, because the IPs were
                // cleared above.
                MarkAllSitesDown();

                // The locks nest in the order _sites then _vpnProxySites, and other lock takers
                // must keep that order.
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }

            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Each entry stays in the map but is reset to "disconnected" with no host, IP or error,
        /// and the event fires once.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var statusEntry in _sites.Statuses)
                {
                    var site = statusEntry.Value;
                    site.Host = null;
                    site.Ip = null;
                    site.Status = "disconnected";
                    site.ErrorCode = 0;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// With newSites true, as from Deploy, the status map is rebuilt with a fresh entry per
        /// site; with false, as from Restart, existing statuses stay. Registered sites are then
        /// reset in the native proxy, one connect thread starts per site, and DNS is configured.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var vpnSite in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[vpnSite.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string ip4 = null,
                   ip6 = null;

            // Set back to true because Logout may have cleared it.
            _keepConnecting = true;
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    // The native proxy is reset only when some site was registered before.
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }
            }

            // ip4 and ip6 take the first non-null value across the sites. For example, if site A
            // has no Ip4 and site B has one, _ip4 becomes B's address.
            foreach (var site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                {
                    ip4 = site.Ip4;
                }

                if (ip6 == null)
                {
                    ip6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}"); // write dynamic policy to log file

                var proxySite = new VpnProxySite(site, this);
                // ReconnectSite unregisters first only when the site's ProxySiteId is not -1, then
                // starts a background ConnectSite.
                ReconnectSite(proxySite);

                // Assigned inside the loop, so the IPs are already visible while later sites are
                // being set up.
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Wait fot VpnProxySite Connection, while a site is still connecting
            var waiting = true;
            // The loop ends as soon as any site is registered, or once no connect threads remain.
            // For example, if the first of two sites connects after 3 s, DNS setup proceeds
            // without waiting for the second. Each check sleeps 500 ms, so the loop always sleeps
            // at least once.
            while (waiting)
            {
                lock (_vpnProxySites)
                {
                    waiting = _vpnProxySites.Count == 0 && _connectingSites > 0;
                }
                Thread.Sleep(500);
            }

            var useDns = false;
            // Only IPv4 servers (no ':') are added, and only when an IPv4 address was allocated.
            foreach (var dns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                if (dns.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    Log.Info("DNS Server: " + dns);
                    useDns = true;
                }
            }

            // Search domains are processed only when at least one DNS server was added.
            if (useDns)
            {
                var usePolicyDns = false;
                foreach (var searchDomainEntry in _vpnDeployment.SearchDomains ?? new List<string>())
                {
                    var searchDomain = searchDomainEntry;
                    // For a "dns.server.<server>.<domain>" entry, only the domain part is added as
                    // a search domain. Any such entry, valid or not, enables the DNS rewriter
                    // below.
                    if (searchDomainEntry.StartsWith("dns.server."))
                    {
                        usePolicyDns = true;
                        var serverStart = "dns.server.".Length;
                        if (searchDomainEntry.IndexOf(':', serverStart) == -1)
                        {
                            var dotCount = 0;
                            var serverEnd = serverStart;
                            while (dotCount < 4 && (serverEnd = searchDomainEntry.IndexOf('.', serverEnd + 1)) != -1)
                            {
                                dotCount++;
                            }
                            if (serverEnd == -1)
                            {
                                searchDomain = string.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + searchDomainEntry);
                            }
                            else
                            {
                                searchDomain = searchDomainEntry.Substring(serverEnd + 1);
                                Log.Info("DNS Server: " + searchDomainEntry.Substring(serverStart, serverEnd - serverStart)
                                                                             + " will be used for DNS Search Domain: " + searchDomain);
                            }
                        }
                        else
                        {
                            // An IPv6 server contains no dots, so it ends at the first dot. In
                            // "dns.server.fd00::1.corp", the server is "fd00::1" and the domain is
                            // "corp".
                            var serverEnd = searchDomainEntry.IndexOf('.', serverStart);
                            if (serverEnd != -1)
                            {
                                searchDomain = searchDomainEntry.Substring(serverEnd + 1);
                                Log.Info("DNS Server: " + searchDomainEntry.Substring(serverStart, serverEnd - serverStart)
                                                                             + " will be used for DNS Search Domain: " + searchDomain);
                            }
                            else
                            {
                                searchDomain = string.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + searchDomainEntry);
                            }
                        }
                    }

                    // Entries without the prefix are added unchanged, and invalid prefixed
                    // entries, set to empty above, are skipped.
                    if (searchDomain != string.Empty)
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomain);
                        Log.Info("DNS domain: " + searchDomain);
                    }
                }
                // The rewriter gets the full raw lists joined with commas, for example "a,b",
                // including prefixed entries and IPv6 servers.
                var dnsServersStr = string.Join(",", _vpnDeployment.DnsServers ?? new List<string>());
                var dnsSearchDomainsStr = string.Join(",", _vpnDeployment.SearchDomains ?? new List<string>());

                if (usePolicyDns)
                {
                    SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersStr, dnsSearchDomainsStr);
                }
            }
        }

        /// <summary>
        /// Does nothing after Logout. A site with a native id is unregistered, followed by a 500 ms
        /// wait, its id is reset to -1, and its tunnel is closed. Native close callbacks also call
        /// this, from their own thread.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return;
            }

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500); //we need to wait unregister has been completed in SdpProxy
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            // The counter is incremented before the thread starts, so Redeploy's wait loop cannot
            // miss a connect that has not begun. The thread decrements it once ConnectSite returns
            // by any path.
            Interlocked.Increment(ref _connectingSites);
            var th = new Thread(() =>
            {
                ConnectSite(site);
                Interlocked.Decrement(ref _connectingSites);
            }) { IsBackground = true };
            th.Start();
            Thread.Sleep(50); //there's a delay for initial connection, this is to avoid races
        }

        /// <summary>
        /// Retries site.Connect every 2 s while _keepConnecting holds. On success it registers the
        /// gateway, stores the returned native id and records the site in the map, then adds its
        /// routes. Certificate and name errors end the attempts.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            while (_keepConnecting)
            {
                var result = site.Connect(_p12, _ca);
                if (result == SslErrorCode.ERR_CONNECT_OK)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                    // New handles are allocated on each successful connect. The native proxy
                    // passes them back as the param of the control-packet and close callbacks.
                    var proxySiteAddr = GCHandle.Alloc(site);
                    var thisAddr = GCHandle.Alloc(this);
                    // Null name and IP values are passed as empty strings.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.TunnelContext, vpnCtrlCallback, GCHandle.ToIntPtr(proxySiteAddr), vpnCloseCallback, GCHandle.ToIntPtr(thisAddr));

                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var routeIp = route.Split('/');
                        if ((routeIp[0].IndexOf(':') == -1 && site.Ip4 != null) || (routeIp[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    // Excluded routes are filtered by the same family rule.
                    foreach (var excludedRoute in site.ExcludedRoutes)
                    {
                        var excludedRouteIp = excludedRoute.Split('/');
                        if ((excludedRouteIp[0].IndexOf(':') == -1 && site.Ip4 != null) || (excludedRouteIp[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + excludedRoute);
                        }
                    }

                    // Dynamic routes are registered exactly like static ones.
                    foreach (var route in site.DynamicRoutes)
                    {
                        var routeIp = route.Split('/');
                        if ((routeIp[0].IndexOf(':') == -1 && site.Ip4 != null) || (routeIp[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    break;
                }

                // These three errors end the connect attempts for good; any other non-OK result is
                // retried after 2 s.
                if (result == SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR
                    || result == SslErrorCode.ERR_CONNECT_CA_CERT_ERROR
                    || result == SslErrorCode.ERR_CONNECT_NAME_ERROR)
                {
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    return;
                }
                Thread.Sleep(2000);
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeIp = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");

                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeIp[0], routeIp[1], siteId);
            }
        }

        /// <summary>
        /// Uses the same "address/prefix" split as AddSiteRoute, but registers an exclusion for the
        /// site.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeIp = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");

                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeIp[0], routeIp[1], siteId);
            }
        }

        /// <summary>
        /// Uses the same split to remove a route from the given site id.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeIp = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");

                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeIp[0], routeIp[1], siteId);
            }
        }

        /// <summary>
        /// Runs on _sdpProxyThread, where sdp_proxy_run blocks until the loop stops. A nonzero
        /// return is logged as an abort, and _proxyRunning is true only while the call is active.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                var ret = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
                if (ret != 0)
                {
                    Log.Error("SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }
    }
}
