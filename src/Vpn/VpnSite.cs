/*
 * Holds one VPN site's deserialized settings and runs its tunnel. RunConnection repeatedly picks a
 * gateway by weight and app health, resolves it, opens a tunnel through the OpenSSL shim, and then
 * runs a read loop until the tunnel fails, a healthier gateway appears, or Logout clears
 * _keepConnecting. The loop passes plain packets to the ITunDevice and hands control packets
 * (first byte 250) to HandleControlPacket, which answers pings, marks rules ready, reassembles
 * fragments, forwards JSON-RPC text and applies dynamic routes. Outbound, WritePacket sends
 * traffic once rules are in place, and SendTo frames, compresses and fragments JSON-RPC messages,
 * caching login tokens for the next connect.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Openssl;
using Shared.Client.Spa;
using Shared.Utility.Url;
using Shared.Utility.Version;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace Shared.Vpn
{
    /// <summary>
    /// Only the DataMember properties are serialized; every connection, token and fragment field
    /// below is runtime state and starts empty on each deserialized instance.
    /// </summary>
    [DataContract]
    public class VpnSite
    {
        /// <summary>
        /// Returns the live list. UpdateDynamicRoutes replaces it wholesale, so a caller that kept
        /// an earlier reference still sees the old routes.
        /// </summary>
        public List<string> DynamicRoutes { get { return _dynamicRoutes; } }

        /// <summary>
        /// Control header layout: byte 0 is the type (250), byte 1 the subtype, and bytes 2-3 a
        /// big-endian payload length.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// JSON-RPC and route payloads start with one compression byte, placed right after the
        /// 4-byte header.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment header after the control header: subtype byte, compression byte, then a
        /// big-endian 4-byte count of bytes still to come, so chunk data starts at offset 10.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// SendTo uses this as the size limit for DTLS, counting the 4-byte header plus the
        /// payload.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65529 is 65535 minus the 6-byte fragment header, so each fragment's length still fits
        /// the 16-bit length field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// 65539 is the 4-byte header plus the largest 16-bit payload; it sizes the read buffer and
        /// each outgoing fragment buffer.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;

        /// <summary>
        /// A packet whose first byte is anything else is treated as tunnelled traffic and written
        /// to the tun device.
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
        /// <summary>
        /// Compression byte values; 2 is also the code passed to shim_pack and shim_unpack.
        /// </summary>
        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;
        /// <summary>
        /// Address-family codes in route entries; the IPv4 code also serves as the 4-byte address
        /// length.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Native handle from shim_connect, or Zero when there is no tunnel. RunPacketLoop compares
        /// its snapshot with this field to notice that CloseTunnel ran elsewhere, and SendTo
        /// refuses to write while it is Zero.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        private VpnGateway _currentGateway;
        private string _currentHost;
        private string _currentIP;
        /// <summary>
        /// Gates WritePacket. It is set by a RulesInPlace message and cleared by CloseTunnel, so
        /// each new tunnel must send its own message before traffic flows.
        /// </summary>
        private bool _tunnelRulesReady;
        private List<string> _dynamicRoutes = new List<string>();
        /// <summary>
        /// Reported with every Connected and Up status; it is reset to 0 only in the Down status
        /// sent on close.
        /// </summary>
        private int _protocolVersion;

        [DataMember]
        public string Name { get; }
        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }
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

        /// <summary>
        /// Loop flag for RunConnection and RunPacketLoop. It is cleared by Logout and by connect
        /// errors that retrying cannot fix.
        /// </summary>
        private bool _keepConnecting;
        private ITunDevice _tun;

        /// <summary>
        /// Fragment reassembly buffer. Together with fragmentPacketPos (bytes received so far, 0
        /// when idle), it holds the only state carried between fragment packets.
        /// </summary>
        byte[] fragmentPacket;
        uint fragmentPacketPos;
        uint fragmentTotalLength;
        byte fragmentSubtype;
        byte fragmentCompression;
        /// <summary>
        /// Tokens captured from the last outgoing login or update-tokens message, replayed once by
        /// ResendCachedTokens when a tunnel opens.
        /// </summary>
        string entitlementToken = null;
        string claimsToken = null;
        string untrustedClaimsToken = null;
        int tokenVersion = 0;

        /// <summary>
        /// Json.NET binds this constructor by parameter name. The lists are stored as the given
        /// references, so later changes to them by the caller show through.
        /// </summary>
        [JsonConstructor]
        public VpnSite(string name, string ip4, string ip6, List<string> routes, List<VpnGateway> gateways, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode, bool entitlementBasedRouting)
        {
            Name = name;
            Ip4 = ip4;
            Ip6 = ip6;
            Routes = routes;
            Gateways = gateways;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
            EntitlementBasedRouting = entitlementBasedRouting;
        }

        /// <summary>
        /// Returns the host itself when it is an IP literal; otherwise it resolves the name and
        /// returns one random address. It returns "" when a socket or IO error is caught.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out var _))
                return host;

            /* lookup ip addr */
            try
            {
                IPHostEntry res;
                DNSLookup.Resolve(host, 10, out res);

                /* select random ip */
                var rnd = new Random();
                // Random.Next's upper bound is exclusive, so the index runs from 0 to Count-1.
                return res.AddressList[rnd.Next(0, res.AddressList.Count())]
                    .ToString();
            }
            catch (SocketException e)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException ag)
            {
                // Only SocketException inner errors are marked handled. If any other kind is
                // present, Handle throws a new AggregateException out of Lookup.
                ag.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }

                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                OpenSslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }

            // Connect passes this empty string on as the IP. Because "" differs from the hostname,
            // _currentHost then keeps the name.
            return "";
        }

        /// <summary>
        /// Parses an outgoing JSON-RPC message and records only login or update-tokens parameters.
        /// Each token is overwritten only when present, so a partial update keeps the older values.
        /// Any parse or cast error is logged and swallowed.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic jobj = JsonConvert.DeserializeObject(msg);
                string method = (string)jobj["method"];
                Log("UpdateCachedTokens: method: " + method);
                if (method != "login" && method != "update-tokens")
                    return;
                var param = jobj["params"];
                entitlementToken = (string)param["entitlementToken"] ?? entitlementToken;
                claimsToken = (string)param["claimsToken"] ?? claimsToken;
                untrustedClaimsToken = (string)param["untrustedClaimsToken"] ?? untrustedClaimsToken;
                // The (int) cast throws on a non-integer version; the catch below absorbs that,
                // leaving any tokens already updated in place.
                if (param["version"] != null)
                    tokenVersion = (int)param["version"];
                Log("UpdateCachedTokens: updated");
            }
            catch (Exception e)
            {
                Log("UpdateCachedTokens, got exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Replays cached tokens as a login request on a new tunnel, then clears them. A token sent
        /// once is therefore replayed on one reconnect only, unless the client sends it again.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log("ResendCachedTokens");
            JObject param = new JObject();
            if (entitlementToken != null)
            {
                param.Add("entitlementToken", entitlementToken);
            }
            if (claimsToken != null)
            {
                param.Add("claimsToken", claimsToken);
            }
            if (untrustedClaimsToken != null)
            {
                param.Add("untrustedClaimsToken", untrustedClaimsToken);
            }
            // Nothing is sent when no token is cached, and version is added only alongside at
            // least one token.
            if (param.Count > 0)
            {
                if (tokenVersion > 0)
                    param.Add("version", tokenVersion);
                JObject packet = new JObject();
                packet.Add("jsonrpc", "2.0");
                packet.Add("method", "login");
                packet.Add("params", param);
                packet.Add("id", 13377331);
                // cache:false keeps SendTo from parsing this message back into the cache; the
                // reset just after would clear it anyway.
                SendTo(packet.ToString(), cache: false);
            }
            ResetCachedTokens();
        }

        /// <summary>
        /// Also called by Logout, so a later RunConnection does not replay the old session's
        /// tokens.
        /// </summary>
        private void ResetCachedTokens()
        {
            entitlementToken = null;
            claimsToken = null;
            untrustedClaimsToken = null;
            tokenVersion = 0;
        }

        /// <summary>
        /// Weighted random choice among gateways not marked dead within the last 30 seconds and
        /// whose AppsUnhealthy equals the minimum over all gateways. When none qualifies, it
        /// returns the longest-dead gateway if that minimum is 0, otherwise the one with the fewest
        /// unhealthy apps. Gateways must not be empty, because Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // A reset DeadAt of DateTime.MinValue reads as dead long ago, so a gateway that has
            // never failed always passes the 30-second test.
            uint minappunhealthy = Gateways.Min(gw => gw.AppsUnhealthy);

            var totWeight = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= minappunhealthy)
                    totWeight += gw.Weight;
            }
            if (totWeight > 0)
            {
                var rnd = new Random();
                // Draws from [0, totWeight) and walks the running sums. With weights 1 and 3
                // (total 4), a draw of 0 picks the first gateway and draws 1 to 3 pick the second.
                double next = rnd.Next(0, totWeight);
                totWeight = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                        gw.AppsUnhealthy <= minappunhealthy)
                    {
                        totWeight += gw.Weight;
                        // The strict comparison means a weight-0 gateway never wins the walk, even
                        // though it counts as a candidate.
                        if (totWeight > next)
                        {
                            return gw;
                        }
                    }
                }
            }
            // Aggregate keeps the earlier gateway on ties, so equal DeadAt or equal AppsUnhealthy
            // values favour list order.
            VpnGateway bestGw = null;
            if (minappunhealthy == 0)
                bestGw = Gateways.Aggregate(bestGw, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best,
                best => best);
            else
                bestGw = Gateways.Aggregate(bestGw, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best,
                best => best);
            return bestGw;
        }

        /// <summary>
        /// Picks and resolves a gateway, then opens the shim tunnel. On failure it marks the
        /// gateway dead so PickGateway avoids it for 30 seconds, and reports Down. On success it
        /// replays cached tokens and reports Connected; Up follows only when READY arrives.
        /// </summary>
        private bool Connect(string p12, string ca, ITunDevice tun)
        {
            /* save tun device */
            _tun = tun;

            /* choose random gateway */
            _currentGateway = PickGateway();
            // The chosen gateway's health and dead markers are cleared, so it starts fresh.
            // Failure below sets DeadAt again.
            _currentGateway.AppsTotal = 0;
            _currentGateway.AppsUnhealthy = 0;
            _currentGateway.AppsHealthTime = DateTime.MinValue;
            _currentGateway.DeadAt = DateTime.MinValue;
            _currentIP = Lookup(_currentGateway.Hostname);
            // The host name is passed only when it is a name; for a literal IP, Lookup returns it
            // unchanged and the host stays empty.
            _currentHost = (_currentIP != _currentGateway.Hostname) ? _currentGateway.Hostname : "";

            Log($"Connecting to {_currentHost}:{_currentGateway.Port} ({_currentIP}) with {_currentGateway.Protocol}.");
            /* call openssl connect */
            _tunnelCtx = OpenSslWrapper.shim_connect(_currentHost, _currentIP, _currentGateway.Port, 30,
                true, _currentGateway.Protocol.Equals("dtls"), p12, ca,
                SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, ApplicationVersion.Current().Version, out var error);

            if (_tunnelCtx == IntPtr.Zero)
            {
                _currentGateway.DeadAt = DateTime.Now;
                _tun.SetSiteStatus(Name, null, null, null, TunSiteStatus.Down, error.error_code, 0);
                // These errors clear _keepConnecting, so RunConnection exits after its 2-second
                // sleep instead of retrying.
                switch (error.error_code) {
                case SslErrorCode.PINNING_FAILED:
                case SslErrorCode.LOAD_ID_FAILED:
                case SslErrorCode.AUTH_METHOD_DENIED:
                    _keepConnecting = false;
                    break;
                }
                Log($"Connection to {_currentHost} failed with {error.error_code}.");
                return false;
            }

            // Read only after a successful connect, so the Connected and Up statuses carry the
            // negotiated value.
            _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);

            ResendCachedTokens();
            _tun.SetSiteStatus(Name, _currentGateway.Id, _currentHost, _currentIP, TunSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
            return true;
        }
        /// <summary>
        /// Blocks the calling thread, reconnecting with a 2-second pause after each failed connect
        /// or ended packet loop, until _keepConnecting is cleared.
        /// </summary>
        public void RunConnection(string p12, string ca, ITunDevice tun)
        {
            /* always keep alive */
            _keepConnecting = true;

            while (_keepConnecting)
            {
                Log("Connect...");

                /* connect */
                if (!Connect(p12, ca, tun))
                {
                    /* retry delay */
                    Thread.Sleep(2000);
                    continue;
                }

                /* run packet loop */
                RunPacketLoop();

                /* retry delay */
                Thread.Sleep(2000);
            }
        }
        /// <summary>
        /// Only clears the flag and the tokens. The packet loop sees the flag at its next iteration
        /// and closes the tunnel itself.
        /// </summary>
        public void Logout()
        {
            Log("Logout");

            /* stop executing */
            _keepConnecting = false;
            ResetCachedTokens();
        }
        private void Log(string msg)
        {
            OpenSslWrapper.shim_log_device("[" + Name + "] " + msg);
        }

        static bool IsIP4Routeable(byte[] addr)
        {
            // only loopback and device networks are blocked
            return addr[0] != 0x00
                && addr[0] != 127
                && !(addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff)
                && (addr[0] & 0xf0) != 0xe0
                && !(addr[0] == 169 && addr[1] == 254);
        }

        /// <summary>
        /// Refuses ff00::/8, fe80::/10 (second byte's top two bits 10, so fe80 to febf), the 2001:
        /// and 2002: first-16-bit prefixes, the all-zero address and ::1.
        /// </summary>
        static bool IsIP6Routeable(byte[] addr)
        {
            // loopback, link-local and device networks are blocked
            if (addr[0] == 0xff ||
                (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80)
                || (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
                return false;

            int i = 0;

            // After the loop, i is the count of leading zero bytes: 16 means ::, and 15 with a
            // final 1 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                    break;
            }
            /* reject all 0 addresses or addresses that are suffix 1 */
            if (i == 16 || (i == 15 && addr[15] == 1))
                return false;

            return true;
        }

        /// <summary>
        /// Returns false only when an app-health update shows a better gateway, which ends the
        /// packet loop. Malformed or unknown packets return true and are dropped. Both calls in
        /// this class use the default checkHeader, so msglen comes from len, not from bytes 2-3.
        /// </summary>
        private bool HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            /* check minimum size */
            if (len < CTRL_MSG_HDR_SIZE)
                return true;
            int msglen;
            if (checkHeader)
            {
                /* check that the packet is complete */
                msglen = packet[CTRL_MSG_HDR_SIZE - 2] * 256 + packet[CTRL_MSG_HDR_SIZE - 1];
                if (CTRL_MSG_HDR_SIZE + msglen != len)
                    return true;
            }
            else
                msglen = len - CTRL_MSG_HDR_SIZE;

            /* get control packet type */
            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log("READY");
                    // Up is reported only here, after the gateway signals READY, not on connect.
                    _tun.SetSiteStatus(Name, _currentGateway.Id, _currentHost, _currentIP, TunSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                    break;
                case VpnSubTypePing:
                    /* ping packet */
                    Log("PING");

                    /* change to pong */
                    packet[1] = VpnSubTypePong;

                    /* send back with converted type */
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len);
                    Log("sent PONG back");
                    break;
                case VpnSubTypePong:
                    /* pong packet */
                    Log("PONG");
                    break;
                case VpnSubTypeRulesInPlace:
                    /* in place rules */
                    Log("RULES");

                    /* mark the tunnel as ready for packets */
                    if (!_tunnelRulesReady)
                        _tunnelRulesReady = true;

                    break;
                case VpnSubTypeJsonRpc:
                    Log("JSONRPC");
                    // Byte 4 is the compression byte; msglen is decremented below, so it then
                    // counts only the message text.
                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log("Compression: " + compression);
                    byte[] toForward = packet;
                    int pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    msglen--;
                    if (compression == Uncompressed)
                    {
                        // data is already in the proper place
                    }
                    else if (compression == ZlibCompression)
                    {
                        Log("got compressed sendto");
                        // The output buffer is 64 times the compressed size. shim_unpack's result
                        // becomes the text length, and a negative result is treated as failure and
                        // drops the message.
                        byte[] buf = new byte[msglen * 64];
                        msglen = OpenSslWrapper.shim_unpack(compression, toForward, pos, msglen, buf, buf.Length);
                        if (msglen < 0)
                        {
                            Log("Failed to unpack sendto");
                            break;
                        }
                        toForward = buf;
                        pos = 0;
                    }
                    else
                    {
                        Log("Unsupported compression type");
                        break;
                    }

                    // The message text is decoded as UTF-8 and passed to the tun device with this
                    // site's name.
                    _tun.SendTo(Name, Encoding.UTF8.GetString(toForward, pos, msglen));
                    break;
                case VpnSubTypeRoutes:
                    Log("ROUTES");
                    // Routes pushed by the gateway are ignored unless the site enables
                    // entitlement-based routing.
                    if (!EntitlementBasedRouting) {
                        break;
                    }
                    {
                        // compression, toForward and pos were declared in the JSON-RPC section; a
                        // switch block shares one scope, so they are reassigned here.
                        compression = packet[CTRL_MSG_HDR_SIZE];
                        Log("Compression: " + compression);
                        toForward = packet;
                        pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        int data_len = msglen - CTRL_COMPRESSION_HDR_SIZE;
                        if (compression == Uncompressed)
                        {
                            // data is already in the proper place
                        }
                        else if (compression == ZlibCompression)
                        {
                            Log("got compressed routes");
                            byte[] buf = new byte[data_len * 64];
                            data_len = OpenSslWrapper.shim_unpack(compression, toForward, pos, data_len, buf, buf.Length);
                            if (data_len < 0)
                            {
                                Log("Failed to unpack routes");
                                break;
                            }
                            toForward = buf;
                            pos = 0;
                        }
                        else
                        {
                            Log("Unsupported compression type");
                            break;
                        }

                        List<String> routes = new List<String>();
                        int end = pos + data_len;

                        while (pos < end)
                        {
                            // A truncated or invalid entry stops parsing, but the routes collected
                            // before it are still applied below.
                            if (end - pos < 2)
                            {
                                Log("Truncated route");
                                break;
                            }
                            byte afi = toForward[pos];
                            int route_cidr  = toForward[pos + 1];
                            pos += 2;
                            string newroute = null;
                            // A prefix over 32 for IPv4, or over 128 for IPv6, falls to the
                            // illegal-family branch and ends parsing.
                            if (afi == IpRouteInet4 && route_cidr < 33)
                            {
                                if (end - pos < IpRouteInet4)
                                {
                                    Log("Truncated route");
                                    break;
                                }
                                byte[] routeip = new byte[IpRouteInet4];
                                Array.Copy(toForward, pos, routeip, 0, IpRouteInet4);
                                if (Ip4 != null && route_cidr > 0 && IsIP4Routeable(routeip)) {
                                    IPAddress ip = new IPAddress(routeip);
                                    newroute = ip + "/" + route_cidr;
                                }
                                pos += IpRouteInet4;
                            }
                            else if (afi == IpRouteInet6 && route_cidr < 129)
                            {
                                if (end - pos < 16)
                                {
                                    Log("Truncated route");
                                    break;
                                }
                                byte[] routeip = new byte[16];
                                Array.Copy(toForward, pos, routeip, 0, 16);
                                if (Ip6 != null && route_cidr > 0 && IsIP6Routeable(routeip)) {
                                    IPAddress ip = new IPAddress(routeip);
                                    newroute = ip + "/" + route_cidr;
                                }
                                pos += 16;
                            }
                            else
                            {
                                Log("Got illegal address family");
                                break;
                            }
                            // Repeated entries in one message are added only once.
                            if (newroute != null && routes.Exists(x => x.Equals(newroute)) == false)
                            {
                                routes.Add(newroute);
                                Log("Got dynamic route: " + newroute);
                            }
                        }
                        // The tun device restarts only when the route set actually changed.
                        if (UpdateDynamicRoutes(routes))
                        {
                            _tun.Restart();
                        }
                    }
                    break;
                // Reassembles a message split by SendTo-style fragments. The first chunk fixes the
                // subtype, compression and total; each later chunk must match them and report a
                // remaining count equal to total minus received minus its own size. Any mismatch
                // discards the partial message.
                case VpnSubTypeFragment:
                    {
                        // Fragmentation is not supported via UDP
                        if (msglen <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log("Too short fragment");
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }
                        // Remaining bytes after this chunk, read from bytes 6-9. Example for
                        // 100000 bytes: chunk 65529 with remaining 34471, then chunk 34471 with
                        // remaining 0.
                        uint fragmentRemaining = GetUInt32(packet, 6);
                        uint currentChunkLength = (uint)(msglen - CTRL_FRAGMENT_HDR_SIZE);
                        if (fragmentPacketPos == 0)
                        {
                            // Keeps the total plus the 5 header bytes within int range, so the
                            // buffer size cast below cannot overflow.
                            if (fragmentRemaining > int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE - currentChunkLength)
                            {
                                Log("Too long fragmented message");
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                            fragmentSubtype = packet[4];
                            fragmentCompression = packet[5];
                            fragmentTotalLength = fragmentRemaining + currentChunkLength;
                            // Sized for the first chunk only; later chunks grow it below.
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + currentChunkLength];
                        }
                        else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression
                            || currentChunkLength > fragmentTotalLength - fragmentPacketPos
                            || fragmentTotalLength - fragmentPacketPos != fragmentRemaining + currentChunkLength)
                        {
                            Log("Out of order fragment");
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }
                        long required = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentPacketPos + currentChunkLength;
                        if (fragmentPacket.Length < required)
                        {
                            // Grows by doubling, capped at the final size. With a 65534-byte
                            // buffer and 100000 total, the required size is 100005, the doubled
                            // size 131068, and the cap 100005.
                            long size = Math.Min(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength,
                                Math.Max(required, 2L * fragmentPacket.Length));
                            Array.Resize(ref fragmentPacket, (int)size);
                        }
                        // Chunk data starts at offset 10 (4-byte header plus 6-byte fragment
                        // header) and lands after the 5 rebuilt header bytes plus the bytes
                        // already received.
                        Array.Copy(packet, 10, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, currentChunkLength);
                        fragmentPacketPos += currentChunkLength;
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            fragmentPacket[0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            // The length bytes stay 0 because the recursive call derives the
                            // length from its len argument.
                            fragmentPacket[2] = 0;
                            fragmentPacket[3] = 0;
                            fragmentPacket[4] = fragmentCompression;
                            // The rebuilt packet re-enters this method as an ordinary control
                            // packet, with the compression byte at offset 4.
                            HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                        break;
                    }

                case VpnSubTypeAppHealth:
                    // App-health data is used only when there is another gateway to switch to.
                    if (Gateways.Count > 1)
                    {
                        // A 9-byte payload holds one skipped byte, then a big-endian total count
                        // at offset 5 and an unhealthy count at offset 9.
                        if (msglen == 9)
                        {
                            _currentGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 1);
                            _currentGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 5);
                            _currentGateway.AppsHealthTime = DateTime.Now;
                            Log($"[{_currentGateway.Id}] Got AppHealth {_currentGateway.AppsUnhealthy}/{_currentGateway.AppsTotal}");
                            // Returning false ends the packet loop, and RunConnection then
                            // reconnects, where PickGateway prefers gateways with fewer unhealthy
                            // apps.
                            if (!CheckAppHealth())
                                return false;
                        }
                        else
                        {
                            Log($"Bad apphealth message");
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns false when a gateway not marked dead within the last 2 minutes reports fewer
        /// unhealthy apps than the current one. Before that, it forgets health data older than 10
        /// minutes. The strict comparison means the current gateway never triggers on itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            // Reset to clean after 10 minutes of no updates
            foreach (VpnGateway gw in Gateways)
            {
                // Only gateways that have reported are reset; the MinValue sentinel marks no data.
                if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 10 * 60)
                {
                    Log($"[{gw.Id}] Reset AppHealth");
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }
            // Reset gw if it has been dead for 2 mins
            // AND
            // it has unhealthy less than current gw
            foreach (VpnGateway gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 2 * 60 &&
                    gw.AppsUnhealthy < _currentGateway.AppsUnhealthy)
                {
                    Log($"Unhealthy gateway detected");
                    return false;
                }
            }
            return true;
        }

        private uint GetUInt32(byte[] x, int pos)
        {
            // Reads a big-endian 32-bit value: bytes 00 00 01 02 give 258.
            return (((uint)x[pos]) << 24) | (((uint)x[pos+1]) << 16) | (((uint)x[pos+2]) << 8) | ((uint)x[pos+3]);
        }

        /// <summary>
        /// Returns true and adopts the new list when an old dynamic route disappeared, or when a
        /// new route is neither already dynamic nor a static route. If nothing changed, the old
        /// list is kept, even when the new one adds only duplicates of static routes.
        /// </summary>
        private bool UpdateDynamicRoutes(List<string> routes)
        {
            // if existing route missing, restart
            foreach (string route in _dynamicRoutes)
            {
                if (routes.Exists(x => x.Equals(route)) == false)
                {
                    Log("Route " + route + " was removed, need restart");
                    _dynamicRoutes = routes;
                    return true;
                }
            }
            // if new route found, restart
            foreach (string route in routes)
            {
                if (_dynamicRoutes.Exists(x => x.Equals(route)) == false
                    && Routes.Exists(x => x.Equals(route)) == false)
                {
                    Log("Route " + route + " was added, need restart");
                    _dynamicRoutes = routes;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads until the tunnel handle changes, Logout, a read or tun-write failure, or a control
        /// packet that asks to switch gateways. It closes the tunnel only if the handle is still
        /// its own, so a close made elsewhere is not repeated. The buffer is reused for every read.
        /// </summary>
        private void RunPacketLoop()
        {
            byte[] buf = new byte[MAX_PACKET_SIZE];

            Log("RunPacketLoop");
            IntPtr tunnelCtx = _tunnelCtx;
            while (tunnelCtx == _tunnelCtx)
            {
                if (!_keepConnecting)
                    break;
                /* read packets */
                int len = OpenSslWrapper.shim_read_packet(_tunnelCtx, buf, buf.Length, 10);
                // Read timeouts give a periodic app-health check even when no traffic arrives.
                if (len == (int)ErrorCode.SHIM_TIMEOUT) {
                    if (!CheckAppHealth())
                        break;
                    continue;
                }
                if (len < 0)
                {
                    Log("Read, failed");
                    break;
                }

                /* other vpntype? */
                if (buf[0] != VpnTypeCtrl)
                {
                    // write to tun
                    if (!_tun.WritePacket(buf, len))
                    {
                        Log("WritePacket failed");
                        break;
                    }
                    continue;
                }

                /* is control message */
                if (!HandleControlPacket(buf, len))
                    break;
            }
            Log("RunPacketLoop end");
            if (tunnelCtx == _tunnelCtx)
                CloseTunnel();
        }
        /// <summary>
        /// Clears _tunnelCtx before disconnecting, so the packet loop and SendTo see Zero at once.
        /// It also clears the rules flag, so WritePacket drops traffic until the next RulesInPlace
        /// message.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            Log("CloseTunnel");
            /* free ctx */
            IntPtr oldtun = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            if (sendStatus)
                _tun.SetSiteStatus(Name, null, null, null, TunSiteStatus.Down, SslErrorCode.NO_ERROR, 0);

            _tunnelRulesReady = false;
            OpenSslWrapper.shim_disconnect(oldtun);
        }
        /// <summary>
        /// Returns the longest prefix among IPv4 routes (entries without ':') that contain the 4
        /// address bytes at offset, or -1 if none do. Entries must have the form address/prefix, or
        /// int.Parse throws.
        /// </summary>
        private int MatchesRouteIP4(byte[] address, int addressCidr, int offset, List<string> routes)
        {
            int bestRouteCidr = -1;
            foreach (string v4net in routes)
            {
                if (v4net.IndexOf(':') != -1)
                {
                    continue;
                }

                string[] net = v4net.Split('/');
                int cidr = int.Parse(net[1]);

                // are we looking for a match between bit x and y?
                if (cidr > addressCidr)
                    continue;

                // Prefix 0 is special-cased because C# masks uint shift counts to 5 bits, so a
                // shift by 32 would leave all ones.
                uint networkmask = (cidr == 0) ? 0 : 0xffffffff << (32 - cidr);
                // The mask is flipped to network byte order so it lines up with the address bytes,
                // which BitConverter reads in machine order on both sides. For a /24 mask the
                // bytes are FF FF FF 00.
                networkmask = (uint) IPAddress.HostToNetworkOrder((int) networkmask);
                uint network = BitConverter.ToUInt32(IPAddress.Parse(net[0]).GetAddressBytes(), 0);
                uint v4addr = BitConverter.ToUInt32(address, offset);

                if ((v4addr & networkmask) == (network & networkmask) && bestRouteCidr < cidr)
                {
                    bestRouteCidr = cidr;
                    continue;
                }
            }
            return bestRouteCidr;
        }
        /// <summary>
        /// IPv6 counterpart: builds a 16-byte mask and compares it in two 64-bit halves, using ':'
        /// to tell IPv6 entries apart.
        /// </summary>
        private int MatchesRouteIP6(byte[] address, int addressCidr, int offset, List<string> routes)
        {
            int bestRouteCidr = -1;
            foreach (string v6net in routes)
            {
                if (v6net.IndexOf(':') == -1)
                {
                    continue;
                }

                string[] net = v6net.Split('/');
                int cidr = int.Parse(net[1]);

                // are we looking for a match between bit x and y?
                if (cidr > addressCidr)
                    continue;

                byte[] networkmask = new byte[16];
                // For a /20 prefix, whole is 2 and rest is 4, so the mask is FF FF F0 followed by
                // zeros.
                int whole = cidr / 8;
                for (int i = 0; i < whole; i++)
                {
                    networkmask[i] = 0xff;
                }
                int rest = cidr - whole * 8;
                if (rest > 0)
                {
                    // left shift to create net mask prefix bits
                    networkmask[whole] = (byte)(0xff << (8 - rest));
                }

                byte[] network = IPAddress.Parse(net[0]).GetAddressBytes();

                bool isSubnet = true;
                for (int i = 0; i < 2; i++)
                {
                    ulong networkmask64 = BitConverter.ToUInt64(networkmask, 8 * i);
                    ulong network64 = BitConverter.ToUInt64(network, 8 * i);

                    ulong v6addr = BitConverter.ToUInt64(address, offset + 8 * i);
                    if ((v6addr & networkmask64) != (network64 & networkmask64))
                    {
                        isSubnet = false;
                        break;
                    }
                }

                if (isSubnet && bestRouteCidr < cidr)
                {
                    bestRouteCidr = cidr;
                }
            }
            return bestRouteCidr;
        }
        /// <summary>
        /// Chooses the family from the packet's high nibble and reads the destination at offset 16
        /// (IPv4) or 24 (IPv6). Any version other than 4 is treated as IPv6. Returns the longest
        /// match across static and dynamic routes, or -1.
        /// </summary>
        public int GetMostSpecificRoute(byte[] pkt, int len)
        {
            int bestRouteCidr;
            if ((pkt[0] & 0xf0) == 0x40)
            {
                bestRouteCidr = Math.Max(
                    MatchesRouteIP4(pkt, 32, 16, Routes),
                    MatchesRouteIP4(pkt, 32, 16, DynamicRoutes));
            }
            else
            {
                bestRouteCidr = Math.Max(
                    MatchesRouteIP6(pkt, 128, 24, Routes),
                    MatchesRouteIP6(pkt, 128, 24, DynamicRoutes));
            }

            return bestRouteCidr;
        }

        /// <summary>
        /// Packets are dropped silently until the gateway's RulesInPlace message arrives.
        /// </summary>
        public void WritePacket(byte[] pkt, int len)
        {
            /* rules for this site? */
            if (_tunnelRulesReady)
                OpenSslWrapper.shim_write(_tunnelCtx, pkt, len);
        }

        /// <summary>
        /// Routes and Gateways are compared with Equals, which is reference equality for
        /// List&lt;T&gt;. ExcludedRoutes takes no part in the comparison.
        /// </summary>
        protected bool Equals(VpnSite other)
        {
            return string.Equals(Name, other.Name)
                   && string.Equals(Ip4, other.Ip4)
                   && string.Equals(Ip6, other.Ip6)
                   && Equals(Routes, other.Routes)
                   && Equals(Gateways, other.Gateways)
                   && Equals(SpaConfigWithMode, other.SpaConfigWithMode)
                   && EntitlementBasedRouting.Equals(other.EntitlementBasedRouting);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((VpnSite) obj);
        }

        /// <summary>
        /// Hashes the same fields Equals compares, so equal sites get equal hashes; unchecked lets
        /// the 397 multiply wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Ip4 != null ? Ip4.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Ip6 != null ? Ip6.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Routes != null ? Routes.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Gateways != null ? Gateways.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SpaConfigWithMode != null ? SpaConfigWithMode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EntitlementBasedRouting.GetHashCode());
                return hashCode;
            }
        }

        /// <summary>
        /// Frames a JSON-RPC control message. Bodies over 100 bytes are zlib-packed into the same
        /// buffer if that fits within the original size. Messages longer than 65535 bytes are split
        /// into fragments. Returns true only if every write sent its full length; with no tunnel,
        /// writes count as failed.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            // Caching happens before sending, so tokens are recorded even if the write fails.
            if (cache == true)
                UpdateCachedTokens(msg);
            var data = Encoding.UTF8.GetBytes(msg);
            int len = data.Length;
            /* build package */
            byte[] buf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];
            /* set headers */
            buf[0] = VpnTypeCtrl;
            buf[1] = VpnSubTypeJsonRpc;
            buf[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(data, 0, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
            if (len > 100)
            {
                int compressed_size = OpenSslWrapper.shim_pack(ZlibCompression, data, len, 
                        buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
                if (compressed_size > 0)
                {
                    len = compressed_size;
                    buf[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }
            // len now includes the compression byte, matching the header's length field.
            len++; // 1 for compression

            bool success = false;
            // DTLS refuses anything past one TLS record, checked before the fragmenting below.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentGateway.Protocol.Equals("dtls"))
            {
                Log($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}");
                return false;
            }
            // Fragments carry the compression code in their own header, so the compression byte is
            // dropped from the count. For 100000 bytes, this sends chunks of 65529 and 34471.
            if (len > UInt16.MaxValue)
            {
                success = true;
                int fragmentPos = 0;
                len--; // remove compression header
                while (fragmentPos < len)
                {
                    byte[] fragment = new byte[MAX_PACKET_SIZE];
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;
                    int fragmentLength = len - fragmentPos;
                    if (fragmentLength > MAX_FRAGMENT_DATA_LEN)
                        fragmentLength = MAX_FRAGMENT_DATA_LEN;
                    fragment[2] = (byte)((fragmentLength + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragment[3] = (byte)((fragmentLength + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragment[4] = VpnSubTypeJsonRpc;
                    fragment[5] = ZlibCompression;
                    int fragmentRemaining = len - fragmentPos - fragmentLength;
                    fragment[6] = (byte)((fragmentRemaining >> 24) & 0xff);
                    fragment[7] = (byte)((fragmentRemaining >> 16) & 0xff);
                    fragment[8] = (byte)((fragmentRemaining >> 8) & 0xff);
                    fragment[9] = (byte)((fragmentRemaining) & 0xff);
                    Array.Copy(buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPos, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentLength);
                    // Each fragment must be written in full; a short write or a missing tunnel
                    // stops sending and returns false.
                    if ((_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentLength) : -1) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentLength)
                    {
                        success = false;
                        break;
                    }
                    fragmentPos += fragmentLength;
                }
            }
            else
            {
                // Big-endian payload length in bytes 2-3.
                buf[2] = (byte)(len / 256);
                buf[3] = (byte)(len % 256);
                success = ((_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, buf, CTRL_MSG_HDR_SIZE + len) : -1) == (CTRL_MSG_HDR_SIZE + len));
            }

            return success;
        }
    }
}
