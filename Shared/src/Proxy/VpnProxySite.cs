/*
 * Manages the encrypted tunnel to one VPN site. It chooses a gateway by weight and health, opens
 * the connection through the native OpenSSL shim, and reports site status back to the owning
 * ProxyVpnDevice. Outgoing JSON-RPC text goes through SendTo, which frames it as a control packet,
 * compresses it when it is large, and splits it into fragments when its length will not fit the
 * 16-bit header field. Incoming control packets go through HandleControlPacket, which answers
 * pings, reassembles fragments across calls, forwards JSON-RPC to the device, applies pushed
 * routes and reacts to gateway health reports. Login tokens seen in outgoing messages are cached
 * so Connect can replay them on each new connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Url;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Only members marked DataMember take part in the data contract, so the tunnel handle, cached
    /// tokens and fragment reassembly state stay out of the serialized form.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        private const String _debugName = "VPN Proxy Site";

        /// <summary>
        /// Native tunnel handle returned by shim_connect; IntPtr.Zero means no open tunnel, and
        /// SendTo returns false instead of writing while it is zero.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        /// <summary>
        /// Gateway chosen by the most recent Connect. READY handling, app-health handling,
        /// CheckAppHealth and the DTLS size check in SendTo all read it, so Connect must have run
        /// before those paths.
        /// </summary>
        private Vpn.VpnGateway _currentVpnGateway = null;
        /// <summary>
        /// Host name handed to the TLS layer, left empty when the gateway was given as an IP
        /// literal; _currentIP holds the address actually dialed.
        /// </summary>
        private String _currentHost = null;
        private String _currentIP = null;

        /// <summary>
        /// Set when the server sends the rules-in-place message, and cleared again by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady = false;
        private int _protocolVersion = 0;
        /// <summary>
        /// Routes learned from the latest ROUTES message; UpdateDynamicRoutes diffs each new list
        /// against this one.
        /// </summary>
        private List<String> _dynamicRoutes = new List<String>();

        private ProxyVpnDevice _vpn;

        /// <summary>
        /// Reassembly state kept across HandleControlPacket calls. The buffer reserves the 4-byte
        /// header plus 1 compression byte ahead of the data, fragmentPacketPos counts data bytes
        /// received so far, and fragmentTotalLength is the data length announced by the first
        /// fragment.
        /// </summary>
        private byte[] fragmentPacket;
        private uint fragmentPacketPos;
        private uint fragmentTotalLength;
        private byte fragmentSubtype;
        private byte fragmentCompression;

        /// <summary>
        /// Tokens copied from the latest outgoing login or update-tokens message, replayed by
        /// ResendCachedTokens after a connect and cleared by Logout.
        /// </summary>
        private String _entitlementToken;
        private String _claimsToken;
        private String _untrustedClaimsToken;
        private int _tokenVersion;

        /// <summary>
        /// Control packet layout: byte 0 is the type, byte 1 the subtype, bytes 2-3 the big-endian
        /// payload length. JSON-RPC and route payloads start with a 1-byte compression marker,
        /// while fragments carry a 6-byte header of subtype, compression and a 4-byte remaining
        /// count.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// SendTo refuses DTLS messages whose framed size exceeds this.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65529 data bytes per fragment, so data plus the 6-byte fragment header still fits the
        /// 16-bit length field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = (65535 - CTRL_FRAGMENT_HDR_SIZE);
        /// <summary>
        /// Size of one outgoing fragment buffer: the largest 16-bit payload plus the 4-byte header.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65535 + CTRL_MSG_HDR_SIZE;

        /// <summary>
        /// First byte of every control packet built here, including reassembled ones.
        /// </summary>
        private const byte VpnTypeCtrl = 250;
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;

        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        [DataMember]
        public String Name { get; }
        [DataMember(EmitDefaultValue = false)]
        public String Ip4 { get; }
        [DataMember(EmitDefaultValue = false)]
        public String Ip6 { get; }
        [DataMember]
        public List<String> Routes { get; }
        [DataMember]
        public List<VpnGateway> Gateways { get; }
        [DataMember]
        public List<String> ExcludedRoutes { get; }
        [DataMember]
        public SpaConfigWithMode SpaConfigWithMode { get; }
        [DataMember]
        public bool EntitlementBasedRouting { get; }
        [DataMember]
        public long ProxySiteId { get; set; }
        public IntPtr TunnelContext => _tunnelCtx;
        public List<String> DynamicRoutes => _dynamicRoutes;

        /// <summary>
        /// ProxySiteId starts at -1 until the owner assigns one. No tunnel is opened here; that
        /// waits for Connect.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes;
            this.SpaConfigWithMode = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
            this.ProxySiteId = -1;
            _vpn = vpn;
        }

        /// <summary>
        /// Returns an IP literal unchanged; otherwise it resolves the name and picks one of its
        /// addresses at random, so repeated connects can land on different addresses. On a socket
        /// or IO failure it logs and returns an empty string. For an AggregateException, only
        /// socket inner exceptions are absorbed, and Handle rethrows any others.
        /// </summary>
        private string Lookup(string host)
        {
            /*
             * Is this a plain IP address or a DNS name? 
             */
            if (IPAddress.TryParse(host, out _))
                return host;

            /*
             * If not, try lookup
             */
            try
            {
                DNSLookup.Resolve(host, 10, out var hostEntry);

                Random random = new Random();

                // The upper bound of Random.Next is exclusive, so each index in the address list
                // can be chosen.
                int index = random.Next(0, hostEntry.AddressList.Length);
                
                return hostEntry.AddressList[index].ToString();
            }
            catch (SocketException ex)
            {
                OpenSslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
            }
            catch (AggregateException ex)
            {
                ex.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException ex)
            {
                OpenSslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
            }

            return "";
        }

        /// <summary>
        /// Parses an outgoing JSON-RPC message and, only for "login" or "update-tokens", copies its
        /// tokens into the cache. A token missing from params leaves the cached value in place, so
        /// an update carrying only claimsToken keeps the old entitlementToken. Version is taken
        /// only when present. Parse errors are logged at debug level and otherwise ignored.
        /// </summary>
        private void UpdateCachedTokens(String msg)
        {
            try
            {
                dynamic obj = JsonConvert.DeserializeObject(msg);
                string method = (string)obj["method"];
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Method: {method}"));
                if (method != "login" && method != "update-tokens")
                    return;

                dynamic parms = obj["params"];
                _entitlementToken = (string)parms["entitlementToken"] ?? _entitlementToken;
                _claimsToken = (string)parms["claimsToken"] ?? _claimsToken;
                _untrustedClaimsToken = (string)parms["untrustedClaimsToken"] ?? _untrustedClaimsToken;
                if (parms["version"] != null)
                    _tokenVersion = (int)parms["version"];
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Updated"));
            }
            catch (Exception ex)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"UpdateCachedTokens, got exception: '${ex}'"));
            }
        }

        /// <summary>
        /// Rebuilds a login request from the cache and sends it with caching off, so the resent
        /// message is not parsed back into the cache. Nothing is sent when no token is cached, and
        /// version is included only when it is positive.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Resending cached tokens"));
            var parms = new JObject();
            if (_entitlementToken != null)
                parms.Add("entitlementToken", _entitlementToken);
            if (_claimsToken != null)
                parms.Add("claimsToken", _claimsToken);
            if (_untrustedClaimsToken != null)
                parms.Add("untrustedClaimsToken", _untrustedClaimsToken);

            if (parms.Count > 0)
            {
                if (_tokenVersion > 0)
                    parms.Add("version", _tokenVersion);

                var loginMsg = new JObject
                {
                    { "jsonrpc", "2.0" },
                    { "method", "login" },
                    { "params", parms },
                    { "id", 13377331 }
                };
                SendTo(loginMsg.ToString(), false);
            }
        }

        /// <summary>
        /// Called from Logout so the next Connect does not replay the previous session's tokens.
        /// </summary>
        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        /// <summary>
        /// Makes a weighted random choice among gateways that have not failed in the last 30
        /// seconds and report the lowest unhealthy-app count. Example: eligible weights 1 and 3
        /// give a total of 4 and rnd in 0..3; rnd 0 yields the first gateway, and 1 to 3 yield the
        /// second. Min throws on an empty Gateways list, so at least one gateway is required.
        /// </summary>
        private VpnGateway PickGateway()
        {
            var minAppsUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
            int totalWeight = 0;

            foreach (var gw in Gateways)
            {
                var dead = DateTime.Now.Subtract(gw.DeadAt).TotalSeconds;
                if (dead >= 30.0f && gw.AppsUnhealthy <= minAppsUnhealthy)
                    totalWeight += gw.Weight;
            }

            if (totalWeight > 0)
            {
                // The second pass accumulates the same weights in the same order, so the first
                // eligible gateway whose running sum exceeds rnd is returned.
                var rnd = new Random().Next(0, totalWeight);

                totalWeight = 0;
                foreach (var gw in Gateways)
                {
                    var dead = DateTime.Now.Subtract(gw.DeadAt).TotalSeconds;
                    if (dead >= 30.0f && gw.AppsUnhealthy <= minAppsUnhealthy)
                    {
                        totalWeight += gw.Weight;
                        if (totalWeight > rnd)
                            return gw;
                    }
                }
            }

            // Fallback when nothing is eligible or the eligible weights sum to zero. With a
            // minimum unhealthy count of zero, it takes the gateway with the oldest DeadAt;
            // otherwise it takes the one with the fewest unhealthy apps. Ties keep the earlier
            // list entry.
            VpnGateway gateway = null;

            if (minAppsUnhealthy == 0)
                return Gateways.Aggregate(gateway, (best, next) => (best == null || best.DeadAt > next.DeadAt) ? next : best, best => best);
            else
                return Gateways.Aggregate(gateway, (best, next) => (best == null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best, best => best);
        }

        /// <summary>
        /// Picks a gateway, clears its health data and dead mark, resolves it, and opens the tunnel
        /// with a 30-second connect timeout, using DTLS when the gateway protocol is "dtls". On
        /// failure the gateway is marked dead now, which keeps PickGateway off it for 30 seconds;
        /// the site is reported Down and any partial handle is released. On success the cached
        /// tokens are replayed and the site is reported Connected. It becomes Up only when READY
        /// arrives in HandleControlPacket.
        /// </summary>
        public SslErrorCode Connect(String p12, String ca)
        {
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = this.Lookup(_currentVpnGateway.Hostname);
            // An IP literal comes back from Lookup unchanged, so the host name is blanked. A
            // failed lookup returns an empty string, and the name is then kept as host.
            _currentHost = (_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "";

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{this.Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            OpenSslError errorCode;
            _tunnelCtx = OpenSslWrapper.shim_connect(this.Name,
                                                     _currentHost,
                                                     _currentIP,
                                                     _currentVpnGateway.Port,
                                                     30, // Connection timeout,
                                                     true,
                                                     _currentVpnGateway.Protocol.Equals("dtls"),
                                                     p12,
                                                     ca,
                                                     this.SpaConfigWithMode?.Mode.ToLower(),
                                                     this.SpaConfigWithMode?.Name,
                                                     this.SpaConfigWithMode?.Key,
                                                     Utility.Version.ApplicationVersion.Current().Version,
                                                     out errorCode);

            if (_tunnelCtx == IntPtr.Zero || errorCode.error_code != SslErrorCode.NO_ERROR)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, errorCode.error_code, 0);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {errorCode.error_code} - {errorCode.error_text}"));

                if (_tunnelCtx != IntPtr.Zero)
                {
                    OpenSslWrapper.shim_disconnect(_tunnelCtx);
                    _tunnelCtx = IntPtr.Zero;
                }
            }
            else
            {
                // The negotiated protocol version is reused in later status reports, such as the
                // one sent on READY.
                _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);

                ResendCachedTokens();

                _vpn.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, Vpn.VpnSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Connection opened with " + this._currentHost + " (" + _currentIP + ")"));
            }

            return errorCode.error_code;
        }

        /// <summary>
        /// Clears cached tokens only; the tunnel stays open until CloseTunnel.
        /// </summary>
        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Logging out from Site '" + this.Name + "'"));

            ResetCachedTokens();
        }

        /// <summary>
        /// Reports Down unless told not to, then releases the native tunnel. The field is zeroed
        /// before shim_disconnect, so a later SendTo finds no tunnel and returns false. A second
        /// call finds IntPtr.Zero and returns early.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
                _vpn.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            _tunnelRulesReady = false;
            if (_tunnelCtx == IntPtr.Zero)
                return;

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing VpnTunnel from Site '" + this.Name + "'"));
            var tunnelCtx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            OpenSslWrapper.shim_disconnect(tunnelCtx);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            // RFC791 4.2.3.12
            if (addr[0] == 0 || addr[0] == 127) return false;

            // RFC919 limited broadcast
            if (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) return false;

            // RFC1112 multicast allocations
            if ((addr[0] & 0xF0) == 0xE0) return false;

            // rfc3927 link local allocation
            if (addr[0] == 169 && addr[1] == 254) return false;
            
            return true;
        }

        /// <summary>
        /// Takes sixteen bytes in network order and is used to drop unusable IPv6 entries from
        /// ROUTES messages.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            // RFC 4291 is multicast, broadcast not necessary for IPv6
            if (addr[0] == 0xFF) return false;

            // RFC 4291 Link local unicast fe80::/10
            if (addr[0] == 0xFE && (addr[1] & 0xC0) == 0x80) return false;

            // 2001::/16 and 2002::/16 are treated as not routeable
            if ((addr[0] == 0x20) && (addr[1] == 0x01 || addr[1] == 0x02)) return false;

            // Count the leading zero bytes
            int i = 0;

            // After the loop, i is the number of leading zero bytes: 16 means ::, and 15 with a
            // final byte of 1 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0x00)
                    break;
            }

            // The address is all zeroes or loopback address is not routeable
            if ((i == 16) || (i == 15 && addr[15] == 0x01)) return false;

            return true;
        }

        # region SendTo vpn server supporting functions
        /// <summary>
        /// Dispatches one control packet by its subtype in byte 1. With checkHeader set, the
        /// big-endian length in bytes 2-3 must equal len minus 4; for example, len 10 needs 00 06.
        /// Without it the length is derived from len, which is how reassembled packets, whose
        /// length bytes are zero, are passed back in. Packets shorter than the header are dropped.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                // Shortest message is 4 bytes!
                return;
            }

            int payload_length;
            if (checkHeader == true)
            {
                payload_length = (packet[2] << 8) + packet[3];
                if ((CTRL_MSG_HDR_SIZE + payload_length) != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
            }
            else
            {
                payload_length = (len - CTRL_MSG_HDR_SIZE);
            }
            byte control = packet[1];

            switch (control)
            {
                // READY promotes the site from Connected to Up, using the current gateway's
                // details.
                case VpnSubTypeReady:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    _vpn.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                    break;

                case VpnSubTypePing:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));
                    // The ping is echoed back over the same tunnel, unchanged except for the
                    // subtype.
                    packet[1] = VpnSubTypePong;
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));
                    break;

                case VpnSubTypePong:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));

                    /*
                     * The ruleset is in place once the tunnel is established and rules ready
                     */
                    if (!_tunnelRulesReady)
                    {
                        // Repeated rules messages leave the flag set; only CloseTunnel clears it.
                        _tunnelRulesReady = true;
                    }

                    break;
                case VpnSubTypeJsonRpc:
                    /*
                     * Intercepted JSONRPC from SDP Controller
                     */
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));

                    // At least a compression byte and one data byte are needed.
                    if (payload_length < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[CTRL_MSG_HDR_SIZE];

                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compression}'"));

                    byte[] source_data = packet;
                    int source_data_offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int source_data_length = payload_length - CTRL_COMPRESSION_HDR_SIZE;

                    switch (compression)
                    {
                        case Uncompressed:
                            break;

                        case ZlibCompression:
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo")); 
                                // The output buffer is 64 times the compressed size; for example,
                                // 200 compressed bytes get a 12800-byte buffer. A negative result
                                // from shim_unpack drops the message.
                                byte[] decompressed_data = new byte[source_data_length * 64];

                                int decompressed_size = OpenSslWrapper.shim_unpack(compression,
                                                        source_data, source_data_offset, source_data_length,
                                                        decompressed_data, decompressed_data.Length);
                                if (decompressed_size < 0)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
                                    return;
                                }

                                source_data = decompressed_data;
                                source_data_offset = 0;
                                source_data_length = decompressed_size;
                            }
                            break;

                        default:
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            return;
                    }
                    // The decoded text goes to the device as a JSON-RPC message for this site.
                    _vpn.SendTo(this.Name, Encoding.UTF8.GetString(source_data, source_data_offset, source_data_length));
                    break;

                case VpnSubTypeRoutes:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));
                        // Route updates are ignored unless the site uses entitlement-based
                        // routing.
                        if (!EntitlementBasedRouting)
                            break;

                        // An empty payload is treated as an uncompressed, empty route list, which
                        // then removes every dynamic route.
                        byte compressionRoutes = payload_length >= CTRL_COMPRESSION_HDR_SIZE ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;

                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{compressionRoutes}'"));

                        byte[] source_data_routes = packet;
                        int source_data_offset_routes = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        int source_data_length_routes = payload_length >= CTRL_COMPRESSION_HDR_SIZE ? payload_length - CTRL_COMPRESSION_HDR_SIZE : 0;

                        switch (compressionRoutes)
                        {
                            case Uncompressed:
                                break;

                            case ZlibCompression:
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));
                                    byte[] decompressed_data = new byte[source_data_length_routes * 64];

                                    int decompressed_size = OpenSslWrapper.shim_unpack(compressionRoutes,
                                                            source_data_routes, source_data_offset_routes, source_data_length_routes,
                                                            decompressed_data, decompressed_data.Length);
                                    if (decompressed_size < 0)
                                    {
                                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));
                                        return;
                                    }

                                    source_data_routes = decompressed_data;
                                    source_data_offset_routes = 0;
                                    source_data_length_routes = decompressed_size;
                                }
                                break;

                            default:
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                                return;
                        }
                        /*
                         * When we get the ROUTES message, extract the routes we need to use and either 
                         * submit them to the handling module or handle it as per our own needs
                         */
                        List<String> routes = new List<String>();
                        int offset = source_data_offset_routes;
                        int maxlen = source_data_offset_routes + source_data_length_routes;

                        while (offset < maxlen)
                        {
                            /*
                             * Route is family + prefixlen + address
                             */
                            if (offset + 2 > maxlen)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {offset}/{maxlen}"));
                                break;
                            }

                            byte family = source_data_routes[offset];
                            int prefixlen = source_data_routes[offset + 1];
                            offset += 2;
                            string newroute = null;

                            // A prefix length over 32 for IPv4, or over 128 for IPv6, falls
                            // through to the illegal-family branch and stops parsing.
                            if (family == IpRouteInet4 && prefixlen < 33)
                            {
                                /*
                                 * IPv4 route
                                 */
                                if (offset + 4 > maxlen)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {offset}/{maxlen}"));
                                    break;
                                }

                                byte[] v4route = new byte[4];

                                Array.Copy(source_data_routes, offset, v4route, 0, 4);
                                // Entries are skipped, without stopping the loop, when the site
                                // has no address of that family, the prefix is zero, or the
                                // address is not routeable. The offset still advances past them.
                                if (this.Ip4 != null && prefixlen > 0 && IsIP4Routeable(v4route))
                                {
                                    newroute = new IPAddress(v4route)?.ToString() + "/" + prefixlen.ToString();
                                }
                                offset += 4;
                            }
                            else if (family == IpRouteInet6 && prefixlen < 129)
                            {
                                /*
                                 * IPv6 route
                                 */
                                if (offset + 16 > maxlen)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {offset}/{maxlen}"));
                                    break;
                                }

                                byte[] v6route = new byte[16];

                                Array.Copy(source_data_routes, offset, v6route, 0, 16);
                                if (this.Ip6 != null && prefixlen > 0 && IsIP6Routeable(v6route))
                                {
                                    newroute = new IPAddress(v6route)?.ToString() + "/" + prefixlen.ToString();
                                }
                                offset += 16;
                            }
                            else
                            {
                                // Parsing ends here, but entries decoded so far are still applied
                                // below.
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                                break;
                            }

                            /*
                             * Save this is a ProxySite route
                             */
                            if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                            {
                                // A route repeated within one message is kept only once.
                                routes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }

                        /* Act if updated routes are different from the old ones */
                        UpdateDynamicRoutes(routes);
                    }
                    break;

                case VpnSubTypeFragment:
                    {
                        // A fragment must carry its 6-byte header plus at least one data byte.
                        // Anything shorter discards any partial reassembly.
                        if (payload_length <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));
                            this.fragmentPacketPos = 0;
                            this.fragmentPacket = null;
                            break;
                        }

                        // Counts the data bytes still to come after this fragment.
                        uint remaining = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                        uint fragmentDataPayload = (uint)(payload_length - CTRL_FRAGMENT_HDR_SIZE);

                        // Rejects totals that would push the reassembled packet past int.MaxValue,
                        // keeping the later int casts and array sizes valid.
                        if (remaining > (uint)(int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE) - fragmentDataPayload)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too large fragmented message"));
                            this.fragmentPacketPos = 0;
                            this.fragmentPacket = null;
                            break;
                        }

                        // The first fragment fixes subtype, compression and total length, and
                        // sizes the buffer for its own data only.
                        if (this.fragmentPacketPos == 0)
                        {
                            this.fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                            this.fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                            this.fragmentTotalLength = remaining + fragmentDataPayload;
                            this.fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentDataPayload];
                        }
                        else
                        {
                            // Each later fragment must repeat subtype and compression, and its
                            // remaining count plus data length must equal what is still missing.
                            // Example: a 100000-byte message sent as 65529 then 34471 bytes. The
                            // first fragment has remaining 34471, giving a total of 100000. The
                            // second has remaining 0, and 100000 minus 65529 is 34471, so it is
                            // accepted.
                            if (packet[CTRL_MSG_HDR_SIZE] != this.fragmentSubtype
                               || packet[CTRL_MSG_HDR_SIZE + 1] != this.fragmentCompression
                               || this.fragmentTotalLength - this.fragmentPacketPos != remaining + fragmentDataPayload)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));
                                this.fragmentPacketPos = 0;
                                this.fragmentPacket = null;
                                break;
                            }
                        }

                        // Growth doubles the buffer but never beyond header plus total length. In
                        // the example above, required is 100005, which exceeds 65534, so capacity
                        // is min(100005, max(100005, 131068)), which is 100005.
                        uint required = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this.fragmentPacketPos + fragmentDataPayload;
                        if (required > (uint)this.fragmentPacket.Length)
                        {
                            uint capacity = Math.Min(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this.fragmentTotalLength,
                                                     Math.Max(required, (uint)this.fragmentPacket.Length * 2));
                            Array.Resize(ref this.fragmentPacket, (int)capacity);
                        }

                        // Data lands after the 5 reserved bytes, skipping the 6-byte fragment
                        // header of the source packet.
                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, this.fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this.fragmentPacketPos, fragmentDataPayload);

                        this.fragmentPacketPos += fragmentDataPayload;

                        // Once all data is in, the reserved header is filled and the rebuilt
                        // packet is dispatched recursively without header checking, so its zero
                        // length bytes do not matter.
                        if (this.fragmentPacketPos == this.fragmentTotalLength)
                        {
                            this.fragmentPacket[0] = VpnTypeCtrl;

                            /* Subtype is same as the fragmented subtype */
                            this.fragmentPacket[1] = this.fragmentSubtype;

                            /* Length is here to be fixed later*/
                            this.fragmentPacket[2] = this.fragmentPacket[3] = 0;

                            /* Compression is same as the fragmented compression */
                            this.fragmentPacket[CTRL_MSG_HDR_SIZE] = this.fragmentCompression;

                            /* Handle the fragmented message */
                            this.HandleControlPacket(this.fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + this.fragmentTotalLength));

                            /* Reset this */
                            this.fragmentPacketPos = 0;
                            this.fragmentPacket = null;
                        }
                    }
                    break;
                case VpnSubTypeAppHealth:
                    // Health reports are acted on only when there is another gateway to move to.
                    if (Gateways.Count <= 1)
                        break;

                    // The payload is 9 bytes: one leading byte not read here, then big-endian
                    // total and unhealthy app counts at packet offsets 5 and 9.
                    if (payload_length == 9)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                        // A failing check asks the device to reconnect this site.
                        if (!CheckAppHealth())
                            _vpn.ReconnectSite(this);
                        break;
                    }
                    else
                    {
                        Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// First forgets health reports older than 600 seconds, so stale counts from a gateway that
        /// stopped reporting stop affecting the result. It then returns false when any gateway that
        /// has not failed in the last 120 seconds reports fewer unhealthy apps than the current
        /// one. A DeadAt of DateTime.MinValue, as set by Connect, always passes the time test. It
        /// reads _currentVpnGateway, so it must follow Connect.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime now = DateTime.Now;

            // Check timestamps in case next healthy gw is down...
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    var age = now.Subtract(gw.AppsHealthTime).TotalSeconds;
                    if (age > 600.0f)
                    {
                        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Reset AppHealth for gateway with id '{gw.Id}'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            foreach (var gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120.0f && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
                    return false;
                }
            }

            // Healthy!
            return true;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value; for example, 00 00 01 02 gives 258.
        /// </summary>
        private UInt32 GetUInt32(byte[] x, int pos)
        {
            return (UInt32)((x[pos + 0] << 24) | (x[pos + 1] << 16) | (x[pos + 2] << 8) | (x[pos + 3]));
        }

        /// <summary>
        /// Diffs the new route list against the previous dynamic list. Routes that disappeared are
        /// removed from the proxy, and new ones are added unless the static Routes list already has
        /// them. The new list then replaces the old one, so the next call diffs against it.
        /// </summary>
        private void UpdateDynamicRoutes(List<String> routes)
        {
            foreach (var route in _dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was removed, removing from SdpProxy"));
                    _vpn.RemoveSiteRoute(this.ProxySiteId, route);
                }
            }
            foreach (var route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Route '{route}' was added, updating in SdpProxy"));
                    _vpn.AddSiteRoute(this.ProxySiteId, route);
                }
            }
            _dynamicRoutes = routes;
        }

        /// <summary>
        /// Frames a JSON-RPC string as a control message and writes it to the tunnel. It returns
        /// true only when every byte of every packet was written, and false when no tunnel is open.
        /// With cache set, login and token messages refresh the token cache first.
        /// </summary>
        public bool SendTo(String msg, bool cache = true)
        {
            if (cache)
                UpdateCachedTokens(msg);
            var utf8 = Encoding.UTF8.GetBytes(msg);
            var length = utf8.Length;
            // The buffer holds the 4-byte header, 1 compression byte and the raw text. Compressed
            // output is written over the text in place and capped at the text length, so
            // compression is used only when the packed form fits and shim_pack returns a positive
            // size.
            var message = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + length];

            message[0] = VpnTypeCtrl;
            message[1] = VpnSubTypeJsonRpc;
            message[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(utf8, 0, message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, length);

            if (length > 100) // Dont try to compress small messages
            {
                // Try to compress
                int packed_length = OpenSslWrapper.shim_pack(ZlibCompression, utf8, length, message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, length);
                if (packed_length > 0)
                {
                    length = packed_length;
                    message[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }

            // From here on, length counts the compression byte plus the data, which is the value
            // written into the header.
            length += CTRL_COMPRESSION_HDR_SIZE;

            // Fragment the message if it's over 65535 bytes

            bool success = false;
            // Over DTLS, messages whose framed size exceeds 16384 are refused outright, so only
            // stream connections reach the fragmenting branch.
            if (length + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {length + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            // The compression byte is not sent as data here; each fragment header carries it
            // instead. Example: 100000 data bytes go out as 65529 bytes with remaining 34471, then
            // 34471 bytes with remaining 0, matching what HandleControlPacket reassembles.
            if (length > 65535)
            {
                success = true;
                int pos = 0;
                length -= CTRL_COMPRESSION_HDR_SIZE;
                byte[] packet_out = new byte[MAX_PACKET_SIZE];
                while (pos < length)
                {
                    packet_out[0] = VpnTypeCtrl;
                    packet_out[1] = VpnSubTypeFragment;
                    int fragment_data_length = length - pos;
                    if (fragment_data_length > MAX_FRAGMENT_DATA_LEN) fragment_data_length = MAX_FRAGMENT_DATA_LEN;

                    // The length field covers the fragment header plus its data, in big-endian
                    // order.
                    packet_out[2] = (byte)((fragment_data_length + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    packet_out[3] = (byte)((fragment_data_length + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    packet_out[4] = VpnSubTypeJsonRpc; // Type fragmented
                    packet_out[5] = message[CTRL_MSG_HDR_SIZE]; // Compression type

                    int remaining = length - pos - fragment_data_length;
                    packet_out[6] = (byte)((remaining >> 24) & 0xff);
                    packet_out[7] = (byte)((remaining >> 16) & 0xff);
                    packet_out[8] = (byte)((remaining >> 8) & 0xff);
                    packet_out[9] = (byte)(remaining & 0xff);

                    Array.Copy(message, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, packet_out, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragment_data_length);

                    // A short or failed write stops the sequence and makes the call return false.
                    // Fragments already written stay sent.
                    int rc = _tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, packet_out, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_data_length, 0) : -1;
                    if (rc != (CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_data_length))
                    {
                        success = false;
                        break;
                    }

                    pos += fragment_data_length;
                }
            }
            else
            {
                // The length is written big-endian; for example, 300 is written as 1 and 44.
                message[2] = (byte)(length / 256);
                message[3] = (byte)(length % 256);

                int rc = _tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, message, CTRL_MSG_HDR_SIZE + length, 0) : -1;
                if (rc == (CTRL_MSG_HDR_SIZE + length))
                    success = true;
            }

            return success;
        }
        #endregion
    }
}
