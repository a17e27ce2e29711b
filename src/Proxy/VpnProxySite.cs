/*
 * Manages one VPN site's tunnel. It picks a gateway by weight and app health, resolves the
 * gateway's host, and opens a tunnel through OpenSslWrapper. After that it exchanges control
 * packets over the tunnel. Outgoing JSON-RPC strings go through SendTo, which may zlib-compress
 * them and split them into fragments. Incoming packets go through HandleControlPacket, which
 * answers pings, reassembles fragments, unpacks JSON-RPC and route lists, and reports status,
 * routes and messages to the ProxyTunDevice. Tokens from outgoing login or update-tokens messages
 * are cached, re-sent after each successful Connect and cleared by Logout. The READY handler and
 * SendTo read the current gateway, so Connect must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Only the site configuration copied from the VpnSite, plus ProxySiteId, is a data member;
    /// tunnel, gateway, token and fragment state are not serialized.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        /// <summary>
        /// A control packet starts with the type byte, the subtype byte and a 2-byte big-endian
        /// payload length that excludes these 4 header bytes.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// The fragment header inside the payload has an inner subtype byte, a compression byte and
        /// a 4-byte big-endian count of data bytes still to follow after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// SendTo uses this as the largest whole packet, header included, that it will send over
        /// DTLS.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65529 is 65535 minus the 6-byte fragment header, so a full fragment's payload still fits
        /// the 16-bit length field; 65539 is that 65535 plus the 4-byte control header.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        private const int MAX_PACKET_SIZE = 65539;
        private const byte VpnTypeCtrl = 0xFA;
        private const byte VpnSubTypeReady = 0x0;
        private const byte VpnSubTypeStatistics = 0x1;
        private const byte VpnSubTypePing = 0x2;
        private const byte VpnSubTypePong = 0x3;
        private const byte VpnSubTypeRulesInPlace = 0x4;
        private const byte VpnSubTypeRoutes = 0x5;
        private const byte VpnSubTypeIpStates = 0x6;
        private const byte VpnSubTypeJsonRpc = 0x7;
        private const byte VpnSubTypeFragment = 0x8;
        private const byte VpnSubTypeAppHealth = 0x9;
        private const byte Uncompressed = 0x0;
        private const byte ZlibCompression = 0x2;
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;
        /// <summary>
        /// IntPtr.Zero means no open tunnel; SendTo checks for it and writes nothing when it is
        /// zero.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        private VpnGateway _currentVpnGateway;
        private string _currentHost;
        private string _currentIP;
        private bool _tunnelRulesReady;
        private int _protocolVersion;
        private List<string> _dynamicRoutes = new List<string>();
        private ProxyTunDevice _tun;
        /// <summary>
        /// These fields hold reassembly state. fragmentPacket reserves 5 leading bytes for a
        /// rebuilt header and then holds the data. fragmentPacketPos counts the data bytes
        /// collected so far, and 0 means no message is being reassembled.
        /// </summary>
        private byte[] fragmentPacket;
        private uint fragmentPacketPos;
        private uint fragmentTotalLength;
        private byte fragmentSubtype;
        private byte fragmentCompression;

        // cached tokens
        private string entitlementToken;
        private string claimsToken;
        private string untrustedClaimsToken;
        private int tokenVersion;

        [DataMember]
        public string Name { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get;  }

        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        [DataMember]
        public long ProxySiteId { get; set; }

        public IntPtr TunnelContext { get { return _tunnelCtx; } }

        /// <summary>
        /// UpdateDynamicRoutes replaces this list rather than changing it, so a reference taken
        /// earlier keeps the older set.
        /// </summary>
        public List<string> DynamicRoutes
        {
            get { return _dynamicRoutes; }
        }

        /// <summary>
        /// ProxySiteId starts at -1 and is passed unchanged to the route add and remove calls until
        /// something assigns it.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyTunDevice tun)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;

            ProxySiteId = -1;
            _tun = tun;
        }

        /// <summary>
        /// Returns a literal IPv4 or IPv6 string unchanged, which lets Connect tell literal
        /// addresses from host names. Otherwise it resolves the name and returns one of the
        /// addresses at random. Socket and IO errors are logged and yield an empty string.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress addr;

            // Can the "host" be parsed as an IP-address (v4 or v6?)?
            if (IPAddress.TryParse(host, out addr))
            {   // Yeah - then we are done, we use this as an IP-address
                return host;
            }

            try
            {   // Try a DNS-lookup
                IPHostEntry dns;
                DNSLookup.Resolve(host, 10, out dns);
                // Random selection of which of the retreived IP-addresses to select
                Random rnd = new Random();
                return dns.AddressList[rnd.Next(0, dns.AddressList.Count())].ToString();
            }
            catch (SocketException ex)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
            }
            catch (AggregateException ex)
            {
                // Handle rethrows a new AggregateException holding any inner exception that is not
                // a SocketException, so only socket failures fall through to the empty result.
                ex.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                });
            }
            catch (System.IO.IOException ex)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
            }
            return "";
        }


        /// <summary>
        /// Only messages whose method is login or update-tokens change the cache. A token is
        /// replaced only when the message has a non-null value for it, so an update-tokens carrying
        /// one token keeps the others. The version changes only when present. Anything that is not
        /// JSON of this shape is logged and ignored.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic json = JsonConvert.DeserializeObject(msg);
                string method = (string)json["method"];
                Log.Debug("UpdateCachedTokens: method: " + method);
                if (method != "login" && method != "update-tokens")
                {
                    return;
                }
                dynamic @params = json["params"];
                entitlementToken = (string)@params["entitlementToken"] ?? entitlementToken;
                claimsToken = (string)@params["claimsToken"] ?? claimsToken;
                untrustedClaimsToken = (string)@params["untrustedClaimsToken"] ?? untrustedClaimsToken;
                if (@params["version"] != null)
                {
                    tokenVersion = (int)@params["version"];
                }
                Log.Debug("UpdateCachedTokens: updated");
            }
            catch (Exception ex)
            {
                Log.Debug("UpdateCachedTokens, got exception: " + ex.ToString());
            }
        }
        /// <summary>
        /// Rebuilds a login request from whatever tokens are cached and sends it with caching off,
        /// so the message is not parsed back into the cache. With no cached token nothing is sent.
        /// A version of 0 is left out.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug("ResendCachedTokens");
            JObject @params = new JObject();
            if (entitlementToken != null)
            {
                @params.Add("entitlementToken", entitlementToken);
            }
            if (claimsToken != null)
            {
                @params.Add("claimsToken", claimsToken);
            }
            if (untrustedClaimsToken != null)
            {
                @params.Add("untrustedClaimsToken", untrustedClaimsToken);
            }
            if (@params.Count > 0)
            {
                if (tokenVersion > 0)
                {
                    @params.Add("version", tokenVersion);
                }
                JObject login = new JObject();
                login.Add("jsonrpc", "2.0");
                login.Add("method", "login");
                login.Add("params", @params);
                login.Add("id", 13377331);
                SendTo(login.ToString(), false);
            }

        }
        private void ResetCachedTokens()
        {
            entitlementToken = null;
            claimsToken = null;
            untrustedClaimsToken = null;
            tokenVersion = 0;
        }

        /// <summary>
        /// Chooses at random, weighted by Weight, among gateways that were not marked dead in the
        /// last 30 seconds and whose AppsUnhealthy equals the lowest value across all gateways. An
        /// empty Gateways list makes Min throw InvalidOperationException.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // Filter out all gateways with too high AppHealth

            uint minApps = Gateways.Min(gw => gw.AppsUnhealthy);

            // Calculate total weight
            int total = 0;
            // The lowest AppsUnhealthy is taken over every gateway, dead ones included. If the
            // only gateways with that count died recently, the total stays 0 and the fallback
            // below runs.
            foreach (VpnGateway gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30)
                {
                    continue;
                }
                if (gw.AppsUnhealthy > minApps)
                {
                    continue;
                }
                total += gw.Weight;
            }

            if (total > 0)
            {   // Choose a number in the weight range
                // Next returns a value from 0 to total-1. With eligible weights 3 and 1, total is
                // 4: rnd 0 to 2 selects the first gateway (running total 3 > rnd), and rnd 3
                // selects the second (running total 4 > 3).
                int rnd = (new Random()).Next(0, total);
                total = 0;
                foreach (VpnGateway gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30)
                    {
                        continue;
                    }
                    if (gw.AppsUnhealthy > minApps)
                    {
                        continue;
                    }
                    total += gw.Weight;
                    if (total > rnd)
                    {
                        // This is the chosen one!
                        return gw;
                    }
                }
            }

            // No gateway could be selected at random, so just do a "best deals" alg instead
            VpnGateway selected = null;
            // Aggregate starts from null, so the first gateway replaces the seed. With no
            // unhealthy minimum it takes the gateway whose DeadAt is earliest; otherwise it takes
            // the one with the fewest unhealthy apps. Ties keep the earlier gateway.
            if (minApps == 0)
                selected = Gateways.Aggregate(selected, (VpnGateway best, VpnGateway next) => (best == null || best.DeadAt > next.DeadAt) ? next : best, (VpnGateway best) => best);
            else
                selected = Gateways.Aggregate(selected, (VpnGateway best, VpnGateway next) => (best == null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best, (VpnGateway best) => best);

            return selected;
        }

        public SslErrorCode Connect(string p12, string ca)
        {
            // The chosen gateway's health data and DeadAt are cleared before connecting. A failure
            // below then records a fresh DeadAt, which keeps PickGateway off this gateway for 30
            // seconds.
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // When Hostname is already an IP, Lookup returns the same string and the host is left
            // empty. When resolution failed, the IP is empty and the host name is kept.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
            Log.Info(string.Format("Connecting to Site '{0}' using {1}:{2} ({3}) with {4}.", Name, _currentHost, _currentVpnGateway.Port, _currentIP, _currentVpnGateway.Protocol));

            OpenSslError error;
            _tunnelCtx = OpenSslWrapper.shim_connect(
                   _currentHost,
                   _currentIP,
                   _currentVpnGateway.Port,
                   30,
                   true,
                   _currentVpnGateway.Protocol.Equals("dtls"),
                   p12,
                   ca,
                   SpaConfigWithMode?.Mode.ToLower(),
                   SpaConfigWithMode?.Name,
                   SpaConfigWithMode?.Key,
                   ApplicationVersion.Current().Version,
                   out error);

            // A zero handle means the connect failed. The site is reported Down with the wrapper's
            // error code, and that code is returned.
            if (_tunnelCtx == IntPtr.Zero)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _tun.SetSiteStatus(Name, null, null, null, TunSiteStatus.Down, error.error_code, 0);
                Log.Info($"Connection to {_currentHost} ({_currentIP}) failed with {error.error_code}.");
                return error.error_code;
            }
            _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);

            // Cached tokens are sent before the status changes to Connected. Up is reported later,
            // when a READY control packet arrives.
            ResendCachedTokens();
            _tun.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, TunSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
            Log.Info("Connection opened with " + _currentHost + " (" + _currentIP + ")");
            // On success this returns whatever code the wrapper put in the error out-parameter.
            return error.error_code;
        }
        /// <summary>
        /// Leaves the tunnel open and only clears the cached tokens, so the next Connect sends no
        /// login.
        /// </summary>
        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
            {
                Log.Info("Loging out from Site '" + Name + "'");
            }
            ResetCachedTokens();
        }
        /// <summary>
        /// The field is cleared before shim_disconnect runs, so SendTo calls made during or after
        /// the disconnect see a zero handle and write nothing. Rules readiness resets even when no
        /// tunnel is open.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _tun.SetSiteStatus(Name, null, null, null, TunSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            }
            _tunnelRulesReady = false;
            if (_tunnelCtx != IntPtr.Zero)
            {
                Log.Info("Closing VpnTunnel from Site '" + Name + "'");
                IntPtr oldTunnelCtx = _tunnelCtx;
                _tunnelCtx = IntPtr.Zero;
                OpenSslWrapper.shim_disconnect(oldTunnelCtx);
            }
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            byte first = addr[0];
            if (first == 0x00 ||   // 0.0.0.0
                first == 0x7f ||   // 127.0.0.1
                (first == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff) ||   // 255.255.255.255
                (first & 0xF0) == 0xE0 ||  // 224.0.0.0/4 Multicast
                (first == 0xa9 && addr[1] == 0xfe))    // 169.254.0.0/16 Link local
                return false;
            return true;
        }

        private static bool IsIP6Routeable(byte[] addr)
        {
            byte first = addr[0];
            // Check for ff00::/8 Multicast, fe80::/10 Link Local, 2001::/23 RFC 4773 and 2002::/16
            if (first == 0xff ||
                (first == 0xfe && ((addr[1] & 0xC0) == 0x80)) ||
                (first == 0x20 && ((addr[1] == 0x01 && (addr[2] & 0xFE) == 0) || addr[1] == 0x02)))
                return false;
            // After the loop, i is the index of the first non-zero byte. 16 means the address is
            // all zeros (::). 15 with a final byte of 1 means ::1.
            int i = 0;
            // Check for ::
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                    break;
            }
            if (i == 16)
                return false;
            // Check for ::1
            if (i == 15 && addr[15] == 0x01)
                return false;

            return true;
        }
        /// <summary>
        /// With checkHeader, the big-endian length in bytes 2 and 3 must equal len minus 4; for
        /// example, len 10 needs bytes 00 06. Without it the length comes from len alone, which
        /// lets reassembled messages longer than 65535 bytes through.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }
            int controlPacketLen;
            if (checkHeader)
            {
                controlPacketLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + controlPacketLen != len)
                {
                    Log.Info("Invalid control packet.");
                    return;
                }
            } else
            {
                controlPacketLen = len - CTRL_MSG_HDR_SIZE;
            }
            byte subType = packet[1];
            switch (subType)
            {
                case VpnSubTypeReady:
                    {
                        Log.Debug("READY");

                        // This reads the gateway chosen by Connect, so READY must not arrive
                        // before Connect has run.
                        _tun.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, TunSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                        break;
                    }
                case VpnSubTypePing:
                    {
                        // REPLY WITH PONG
                        Log.Debug("PING");
                        // The caller's buffer is changed in place and echoed back with the same
                        // length, so the PONG carries the PING's payload.
                        packet[1] = VpnSubTypePong;
                        OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                        Log.Debug("sent PONG back");
                        break;
                    }
                case VpnSubTypePong:
                    {
                        Log.Debug("PONG");
                        break;
                    }
                case VpnSubTypeRulesInPlace:
                    {
                        Log.Debug("RULES");
                        // Only CloseTunnel resets this flag.
                        _tunnelRulesReady = true;
                        break;
                    }
                case VpnSubTypeJsonRpc:
                    {
                        Log.Debug("JSONRPC");
                        if (controlPacketLen <= 0)
                        {
                            Log.Debug("Empty JSONRPC Packet.");
                            break;
                        }

                        // Byte 4 is the compression type. The decrement leaves controlPacketLen
                        // counting only the JSON bytes after it.
                        var compression = packet[CTRL_MSG_HDR_SIZE];
                        Log.Debug("Compression: " + compression);
                        var jsonPacket = packet;
                        var jsonPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        controlPacketLen--;

                        if (compression == Uncompressed)
                        {

                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug("got compressed sendto");
                            // The unpacked output is limited to 64 times the compressed length. A
                            // negative result from shim_unpack drops the message. Otherwise
                            // controlPacketLen becomes the unpacked length.
                            byte[] uncompressed = new byte[controlPacketLen * 64];
                            if ((controlPacketLen = OpenSslWrapper.shim_unpack(compression, jsonPacket, jsonPos, controlPacketLen, uncompressed, uncompressed.Length)) < 0)
                            {
                                Log.Debug("Failed to unpack sendto");
                                break;
                            }
                            jsonPacket = uncompressed;
                            jsonPos = 0;
                        }
                        else
                        {
                            Log.Debug("Unsupported compression type");
                            break;
                        }

                        _tun.SendTo(Name, Encoding.UTF8.GetString(jsonPacket, jsonPos, controlPacketLen));
                        break;
                    }
                case VpnSubTypeRoutes:
                    {
                        Log.Debug("ROUTES");
                        if (controlPacketLen <= 0)
                        {
                            Log.Debug("Empty ROUTES Packet.");
                            break;
                        }
                        // Route lists are parsed only for sites with entitlement-based routing;
                        // other sites keep their static Routes alone.
                        if (!EntitlementBasedRouting)
                        {
                            break;
                        }

                        var compression = packet[CTRL_MSG_HDR_SIZE];
                        Log.Debug("Compression: " + compression);
                        var routePacket = packet;
                        var routePos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        // routeLen and routeEnd exclude the compression byte. After unpacking,
                        // both are measured from the start of the new buffer.
                        var routeLen = controlPacketLen - CTRL_COMPRESSION_HDR_SIZE;
                        var routeEnd = routePos + routeLen;
                        if (compression == Uncompressed)
                        {

                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug("got compressed routes");
                            byte[] uncompressed = new byte[routeLen * 64];
                            if ((routeLen = OpenSslWrapper.shim_unpack(compression, routePacket, routePos, routeLen, uncompressed, uncompressed.Length)) < 0)
                            {
                                Log.Debug("Failed to unpack routes");
                                break;
                            }
                            routePacket = uncompressed;
                            routePos = 0;
                            routeEnd = routeLen;
                        }
                        else
                        {
                            Log.Debug("Unsupported compression type");
                            break;
                        }

                        List<string> routes = new List<string>();
                        // Clamping to the buffer length keeps the bounds checks below within the
                        // array.
                        routeEnd = Math.Min(routeEnd, routePacket.Length);
                        while (routePos < routeLen)
                        {
                            // Each break in this loop only stops parsing; the routes collected so
                            // far are still passed to UpdateDynamicRoutes.
                            if (routePos + 2 > routeEnd)
                            {
                                Log.Debug("Truncated route entry");
                                break;
                            }
                            byte type = routePacket[routePos];
                            int bits = routePacket[routePos + 1];
                            routePos += 2;
                            string newroute = null;
                            if ((type == IpRouteInet4 && routePos + 4 > routeEnd) || (type == IpRouteInet6 && routePos + 16 > routeEnd))
                            {
                                Log.Debug("Truncated route entry");
                                break;
                            }
                            // Prefix lengths above 32 for IPv4, or above 128 for IPv6, fall
                            // through to the illegal-family branch and stop parsing.
                            if (type == IpRouteInet4 && bits < 33)
                            {
                                byte[] addr = new byte[4];
                                Array.Copy(routePacket, routePos, addr, 0, 4);
                                // An entry with a zero prefix, a non-routable address, or a family
                                // the site has no address for is consumed but produces no route.
                                if (Ip4 != null && bits > 0 && IsIP4Routeable(addr))
                                {
                                    IPAddress ip = new IPAddress(addr);
                                    newroute = ip + "/" + bits;
                                }
                                routePos += 4;
                            }
                            else if (type == IpRouteInet6 && bits < 129)
                            {
                                byte[] addr = new byte[16];
                                Array.Copy(routePacket, routePos, addr, 0, 16);
                                if (Ip6 != null && bits > 0 && IsIP6Routeable(addr))
                                {
                                    IPAddress ip = new IPAddress(addr);
                                    newroute = ip + "/" + bits;
                                }
                                routePos += 16;
                            }
                            else
                            {
                                Log.Debug("Got illegal address family");
                                break;
                            }
                            // The same route given twice in one list is kept once.
                            if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                            {
                                routes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }
                        UpdateDynamicRoutes(routes);
                        break;
                    }
                case VpnSubTypeFragment:
                    {
                        // The payload must hold more than the 6-byte fragment header. A shorter
                        // fragment also discards any partly reassembled message.
                        if (controlPacketLen <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug("Too short fragment");
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }
                        var fragSubtype = packet[CTRL_MSG_HDR_SIZE];
                        var fragCompression = packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE];
                        // remaining counts the data bytes that will follow this fragment. On a
                        // first fragment, the total is remaining plus this fragment's length.
                        var fragRemaining = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE);
                        var fragLen = (uint)(controlPacketLen - CTRL_FRAGMENT_HDR_SIZE);
                        var pos = CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE;
                        if (fragmentPacketPos == 0)
                        {
                            // The total plus the 5-byte rebuilt header must fit an int, since the
                            // buffer and the length passed to the nested call are ints.
                            if (fragRemaining > int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE - fragLen)
                            {
                                Log.Debug("Too large fragmented message");
                                fragmentPacket = null;
                                return;
                            }
                            fragmentSubtype = fragSubtype;
                            fragmentCompression = fragCompression;
                            fragmentTotalLength = fragRemaining + fragLen;
                            fragmentPacket = new byte[5 + fragLen];
                        }
                        else if (fragSubtype != fragmentSubtype || fragCompression != fragmentCompression || (long)fragmentTotalLength - fragmentPacketPos != (long)fragRemaining + fragLen)
                        {
                            // Reached when a later fragment changes subtype or compression, or
                            // when its remaining count plus its length differs from what is still
                            // missing. For example, a total of 100000 after 65529 collected needs
                            // remaining 0 with 34471 bytes. Any mismatch discards the partial
                            // message.
                            Log.Debug("Out of order fragment");
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }
                        if (fragmentPacket.Length < 5L + fragmentPacketPos + fragLen)
                        {
                            // The buffer grows to the larger of exactly what is needed and double
                            // its size, capped at 5 plus the total. From 65534 bytes (5 + 65529)
                            // with 34471 more, doubling gives 131068, the cap gives 100005, so
                            // 100005 is used.
                            long grown = Math.Max(5L + fragmentPacketPos + fragLen, Math.Min(2L * fragmentPacket.Length, 5L + fragmentTotalLength));
                            Array.Resize(ref fragmentPacket, (int)grown);
                        }
                        Array.Copy(packet, pos, fragmentPacket, 5 + fragmentPacketPos, fragLen);
                        fragmentPacketPos += fragLen;
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            // A control header and compression byte are rebuilt in the 5 reserved
                            // bytes. The length bytes are zeroed because the total may exceed 16
                            // bits, and checkHeader stays false so the nested call takes the
                            // length from its len argument.
                            fragmentPacket[0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            fragmentPacket[2] = fragmentPacket[3] = 0;
                            fragmentPacket[4] = fragmentCompression;
                            // The nested call handles the whole message as if it arrived
                            // unfragmented, under the subtype carried in the fragments.
                            HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength), checkHeader: false);
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                        break;
                    }
                case VpnSubTypeAppHealth:
                    {
                        // With one gateway there is nothing to switch to, so health reports are
                        // ignored.
                        if (Gateways.Count <= 1)
                        {
                            break;
                        }
                        // The 9-byte payload skips byte 4 and then holds two big-endian counts:
                        // total apps in bytes 5 to 8 and unhealthy apps in bytes 9 to 12.
                        if (controlPacketLen == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}");
                            // This runs on the proxy's thread, which ReconnectSite must not pause.
                            if (!CheckAppHealth())
                            {
                                new Thread(() => _tun.ReconnectSite(this)) { IsBackground = true }.Start();
                            }
                        }
                        else
                        {
                            Log.Warn("Bad apphealth message");
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// First clears health reports older than 600 seconds, which sets those gateways back to 0
        /// unhealthy. Then it returns false if any gateway not marked dead in the last 120 seconds
        /// has fewer unhealthy apps than the current one. For example, the current gateway at 2 and
        /// another at 0 gives false. The current gateway is never less than itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime now = DateTime.Now;
            foreach (VpnGateway gw in Gateways)
            {
                if (gw.AppsHealthTime <= DateTime.MinValue)
                {
                    continue;
                }
                if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info("[" + gw.Id + "] Reset AppHealth");
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }
            foreach (VpnGateway gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120)
                {
                    if (gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                    {
                        Log.Warn("Unhealthy gateway detected");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value; for example, 00 00 01 02 gives 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return ((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | (uint)x[pos + 3];
        }

        /// <summary>
        /// Routes missing from the new set are removed unless they are among the static Routes,
        /// and new ones are added unless they are already among the static Routes. The new list
        /// then replaces the old one, so a static route is never added twice.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            foreach (string route in _dynamicRoutes)
            {
                // Matching uses exact string equality, so the same network written in a different
                // form counts as a different route.
                if (!routes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug("Route " + route + " was removed, removing from SdpProxy");
                    _tun.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            foreach (string route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)))
                {
                    if (!Routes.Exists(x => x.Equals(route)))
                    {
                        Log.Debug("Route " + route + " was added, updating in SdpProxy");
                        _tun.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }
            _dynamicRoutes = routes;
        }

        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
            {
                // cache tokens
                UpdateCachedTokens(msg);
            }
            // The JSON is copied uncompressed after the 5-byte header first. Compression then
            // writes over that region only when it succeeds.
            byte[] encoded = Encoding.UTF8.GetBytes(msg);
            var encodedLen = encoded.Length;
            var packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + encodedLen];
            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(encoded, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, encodedLen);
            // Only messages over 100 bytes are compressed. The output space equals the
            // uncompressed length, and a result of 0 or less keeps the uncompressed bytes and the
            // Uncompressed marker.
            if (encodedLen > 100)
            {
                int compressedSize = OpenSslWrapper.shim_pack(ZlibCompression, encoded, encodedLen, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, encodedLen);
                if (compressedSize > 0)
                {
                    encodedLen = compressedSize;
                    packet[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }
            // From here encodedLen counts the compression byte too, which is the value the 16-bit
            // length field carries.
            encodedLen = encodedLen + CTRL_COMPRESSION_HDR_SIZE;

            var ret = false;
            // Over DTLS, a packet whose total with the 4-byte header exceeds 16384 bytes is not
            // sent at all, and false is returned.
            if (encodedLen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(string.Format("Packet size too large for DTLS: {0}", encodedLen + CTRL_MSG_HDR_SIZE));
                return ret;
            }

            // A payload longer than the 16-bit length field allows is split. For 100000 data
            // bytes, the fragments carry 65529 bytes with remaining 34471, then 34471 bytes with
            // remaining 0.
            if (encodedLen > 65535)
            {
                // Fragment it...
                ret = true;
                int pos = 0;
                // The fragments carry only the bytes after the compression byte; the compression
                // type travels in each fragment header instead.
                encodedLen = encodedLen - CTRL_COMPRESSION_HDR_SIZE; // Fragments don't have the compression header again
                var buffer = new byte[MAX_PACKET_SIZE];
                while (pos < encodedLen)
                {
                    buffer[0] = VpnTypeCtrl;
                    buffer[1] = VpnSubTypeFragment;
                    var fragmentDataLen = encodedLen - pos;
                    if (fragmentDataLen > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragmentDataLen = MAX_FRAGMENT_DATA_LEN;
                    }
                    // The length field counts the 6-byte fragment header plus the data, at most
                    // 65535.
                    buffer[2] = (byte) ((fragmentDataLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    buffer[3] = (byte) ((fragmentDataLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    buffer[4] = VpnSubTypeJsonRpc;
                    buffer[5] = ZlibCompression;
                    int remaining = encodedLen - pos - fragmentDataLen;
                    buffer[6] = (byte) ((remaining >> 24) & 0xFF);
                    buffer[7] = (byte) ((remaining >> 16) & 0xFF);
                    buffer[8] = (byte) ((remaining >> 8) & 0xFF);
                    buffer[9] = (byte) (remaining & 0xFF);
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, buffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentDataLen);
                    // A closed tunnel or a short write stops the loop and returns false, even
                    // though earlier fragments may already have gone out.
                    if ((_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, buffer, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentDataLen, 0) : -1) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentDataLen)
                    {
                        ret = false;
                        break;
                    }
                    pos += fragmentDataLen;
                } 
                
            }
            else
            {
                // Here the length field counts the compression byte and the payload, but not the
                // 4-byte header.
                packet[2] = (byte) (encodedLen / 256);
                packet[3] = (byte) (encodedLen % 256);
                // Success means the wrapper reports writing exactly the header plus the payload.
                ret = (_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, packet, CTRL_MSG_HDR_SIZE + encodedLen, 0) : -1) == CTRL_MSG_HDR_SIZE + encodedLen;
            }
            return ret;
        }
    }
}
