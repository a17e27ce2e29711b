// Stand-in for the controller server and gateway: one gateway listener (TLS with client certificates
// from the controller's CA), the 0xFA packet framing and the JSON-RPC control channel.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Gateway
    {
        private const byte Ctrl = 0xFA;
        private const byte Ready = 0, Ping = 2, Pong = 3, RulesInPlace = 4, Routes = 5, JsonRpc = 7, Fragment = 8;

        private readonly Config _cfg;
        private readonly Pki _pki;
        private readonly SiteConfig _site;
        private readonly GatewayConfig _gw;
        private readonly X509Certificate2 _certificate;
        private readonly TcpListener _listener;

        public Gateway(Config cfg, Pki pki, SiteConfig site, GatewayConfig gw)
        {
            _cfg = cfg;
            _pki = pki;
            _site = site;
            _gw = gw;
            _certificate = pki.ServerCertificate(gw.Host ?? cfg.HostName);
            _listener = new TcpListener(IPAddress.Loopback, gw.Port);
        }

        public string Name => _site.Name + "/" + _gw.Name;

        public int Start()
        {
            _listener.Start();
            _gw.BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            if (_gw.Down)
            {
                _listener.Stop();
                return _gw.BoundPort;
            }
            _ = AcceptLoop();
            return _gw.BoundPort;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => new Session(this, tcp).Run());
            }
        }

        private void Log(string text)
        {
            Program.Log($"gateway {Name} {text}");
        }

        /// <summary>One client tunnel.</summary>
        private sealed class Session
        {
            private readonly Gateway _g;
            private readonly TcpClient _tcp;
            private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
            private SslStream _ssl;
            private JObject _claims;
            private JObject _entitlement;
            private JObject _device;
            private bool _notified;
            private long _ipPackets, _ipBytes;
            private MemoryStream _fragments;

            public Session(Gateway g, TcpClient tcp)
            {
                _g = g;
                _tcp = tcp;
            }

            public async Task Run()
            {
                using (_tcp)
                {
                    try
                    {
                        if (_g._gw.RefuseClientCertificate)
                        {
                            await Refuse();
                            return;
                        }
                        _ssl = new SslStream(_tcp.GetStream(), false);
                        await _ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = _g._certificate,
                            ClientCertificateRequired = true,
                            RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                                cert != null && _g._pki.Trusts(X509CertificateLoader.LoadCertificate(cert.GetRawCertData()))
                        });
                        _g.Log($"connected: client certificate {_ssl.RemoteCertificate?.Subject}");
                        await Send(Ready, new byte[0]);
                        await Send(RulesInPlace, new byte[0]);
                        if (_g._site.GatewayRoutes.Count > 0)
                        {
                            await Send(Routes, RoutesPayload());
                        }
                        _ = PingLoop();
                        await ReadLoop();
                    }
                    catch (Exception e)
                    {
                        _g.Log("connection ended: " + e.Message);
                    }
                    _g.Log($"closed: {_ipPackets} IP packets ({_ipBytes} bytes) counted and dropped");
                }
            }

            /// <summary>
            /// Refuses every client certificate: the ClientHello is answered with a fatal bad_certificate alert, the
            /// alert an OpenSSL gateway sends for a certificate it rejects (SslStream would only close the connection).
            /// </summary>
            private async Task Refuse()
            {
                var stream = _tcp.GetStream();
                var header = new byte[5];
                await stream.ReadExactlyAsync(header);
                await stream.ReadExactlyAsync(new byte[(header[3] << 8) | header[4]]);
                await stream.WriteAsync(new byte[] { 0x15, 0x03, 0x03, 0x00, 0x02, 0x02, 42 });
                _g.Log("refused the client certificate");
            }

            private byte[] RoutesPayload()
            {
                var ms = new MemoryStream();
                ms.WriteByte(0); // no compression
                foreach (var route in _g._site.GatewayRoutes)
                {
                    var parts = route.Split('/');
                    var address = IPAddress.Parse(parts[0]);
                    var bytes = address.GetAddressBytes();
                    ms.WriteByte((byte)(bytes.Length == 4 ? 4 : 6));
                    ms.WriteByte(byte.Parse(parts.Length > 1 ? parts[1] : (bytes.Length * 8).ToString()));
                    ms.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }

            private async Task PingLoop()
            {
                var seconds = _g._site.PingSeconds;
                try
                {
                    while (seconds > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(seconds));
                        await Send(Ping, BitConverter.GetBytes(DateTime.UtcNow.Ticks));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // the session has ended
                }
            }

            private async Task Send(byte subtype, byte[] payload)
            {
                var packet = new byte[4 + payload.Length];
                packet[0] = Ctrl;
                packet[1] = subtype;
                packet[2] = (byte)(payload.Length >> 8);
                packet[3] = (byte)payload.Length;
                payload.CopyTo(packet, 4);
                await _writeLock.WaitAsync();
                try
                {
                    await _ssl.WriteAsync(packet);
                    await _ssl.FlushAsync();
                }
                finally
                {
                    _writeLock.Release();
                }
            }

            /// <summary>JSON-RPC text in a subtype-7 packet: zlib (2) when longer than 100 bytes and smaller packed, else plain (0).</summary>
            private async Task SendRpc(JObject message)
            {
                var text = message.ToString(Formatting.None);
                var bytes = Encoding.UTF8.GetBytes(text);
                byte compression = 0;
                if (bytes.Length > 100)
                {
                    var packed = Pki.Zlib(bytes);
                    if (packed.Length < bytes.Length)
                    {
                        bytes = packed;
                        compression = 2;
                    }
                }
                if (bytes.Length + 1 > 0xFFFF)
                {
                    _g.Log("message too long, not sent: " + text.Substring(0, 80));
                    return;
                }
                _g.Log("-> " + text);
                await Send(JsonRpc, new[] { compression }.Concat(bytes).ToArray());
            }

            private async Task ReadLoop()
            {
                var head = new byte[6];
                while (true)
                {
                    await _ssl.ReadExactlyAsync(head, 0, 1);
                    if (head[0] == Ctrl)
                    {
                        await _ssl.ReadExactlyAsync(head, 1, 3);
                        var payload = new byte[(head[2] << 8) | head[3]];
                        await _ssl.ReadExactlyAsync(payload);
                        await OnControl(head[1], payload);
                    }
                    else if (head[0] >> 4 == 4)
                    {
                        await _ssl.ReadExactlyAsync(head, 1, 3);
                        await CountIp((head[2] << 8) | head[3], 4);
                    }
                    else if (head[0] >> 4 == 6)
                    {
                        await _ssl.ReadExactlyAsync(head, 1, 5);
                        await CountIp(40 + ((head[4] << 8) | head[5]), 6);
                    }
                    else
                    {
                        _g.Log($"unknown unit starting with 0x{head[0]:x2}, closing");
                        return;
                    }
                }
            }

            private async Task CountIp(int total, int headRead)
            {
                if (total < headRead)
                {
                    throw new IOException("bad IP packet length");
                }
                // The IP packet is read off the stream, counted and dropped here, never routed on
                // as a real gateway would route tunnelled traffic.
                await _ssl.ReadExactlyAsync(new byte[total - headRead]);
                _ipPackets++;
                _ipBytes += total;
            }

            private async Task OnControl(byte subtype, byte[] payload)
            {
                switch (subtype)
                {
                    case Ping:
                        await Send(Pong, payload);
                        break;
                    case Pong:
                        _g.Log("PONG");
                        break;
                    case JsonRpc:
                        if (payload.Length < 1)
                        {
                            break;
                        }
                        var data = payload.Skip(1).ToArray();
                        await OnRpc(Encoding.UTF8.GetString(payload[0] == 2 ? Pki.Unzlib(data) : data));
                        break;
                    case Fragment:
                        // [0] inner subtype, [1] compression, [2..5] BE32 bytes still to come, [6..] chunk
                        if (payload.Length < 6)
                        {
                            break;
                        }
                        if (_fragments == null)
                        {
                            _fragments = new MemoryStream();
                            _fragments.WriteByte(payload[1]);
                        }
                        _fragments.Write(payload, 6, payload.Length - 6);
                        if (((payload[2] << 24) | (payload[3] << 16) | (payload[4] << 8) | payload[5]) == 0)
                        {
                            var whole = _fragments.ToArray();
                            _fragments = null;
                            await OnControl(payload[0], whole);
                        }
                        break;
                    default:
                        _g.Log($"control packet subtype {subtype} ({payload.Length} bytes) ignored");
                        break;
                }
            }

            private async Task OnRpc(string text)
            {
                JObject message;
                try
                {
                    message = JObject.Parse(text);
                }
                catch (JsonException)
                {
                    _g.Log("<- " + text);
                    await SendRpc(Error(null, 2, "Invalid message"));
                    return;
                }
                _g.Log("<- " + Shorten(message));
                var method = (string)message["method"];
                var id = message["id"];
                if (method == null)
                {
                    _g.Log("client answer: " + (message["result"] ?? message["error"])?.ToString(Formatting.None));
                    return;
                }
                if (method != "login" && method != "update-tokens")
                {
                    if (id != null)
                    {
                        await SendRpc(Error(id, -32601, "Method not found: " + method));
                    }
                    return;
                }
                var reply = Tokens(method == "login", message["params"] as JObject ?? new JObject());
                reply["id"] = id;
                await SendRpc(reply);
                if (reply["result"] != null && method == "login" && !_notified)
                {
                    _notified = true;
                    _ = Notify();
                }
            }

            /// <summary>The message for the log, long strings (tokens) cut short.</summary>
            private static string Shorten(JObject message)
            {
                var copy = (JObject)message.DeepClone();
                foreach (var value in copy.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String && ((string)v.Value).Length > 40))
                {
                    value.Value = ((string)value.Value).Substring(0, 24) + "...";
                }
                return copy.ToString(Formatting.None);
            }

            private static JObject Error(JToken id, int code, string text)
            {
                return new JObject { ["jsonrpc"] = "2.0", ["error"] = new JObject { ["code"] = code, ["message"] = text }, ["id"] = id };
            }

            /// <summary>Checks the tokens of login / update-tokens; error codes as the client maps them.</summary>
            private JObject Tokens(bool login, JObject p)
            {
                if (!login && _claims == null)
                {
                    return Error(null, 0, "No session");
                }
                var claims = _claims;
                var claimsText = (string)p["claimsToken"];
                if (login || claimsText != null)
                {
                    claims = _g._pki.ReadToken(claimsText, out var error);
                    if (claims == null)
                    {
                        return Error(null, 3, "Claims token invalid: " + error);
                    }
                    if (Pki.Expired(claims))
                    {
                        return Error(null, 5, "Claims token expired");
                    }
                }
                var entitlement = _entitlement;
                var entitlementText = (string)p["entitlementToken"];
                if (login || entitlementText != null)
                {
                    entitlement = _g._pki.ReadToken(entitlementText, out var error);
                    if (entitlement == null || (string)entitlement["siteName"] != _g._site.Name)
                    {
                        return Error(null, 4, "Entitlement token invalid: " + (error ?? "issued for another site"));
                    }
                    if (Pki.Expired(entitlement))
                    {
                        return Error(null, 6, "Entitlement token expired");
                    }
                }
                if ((string)entitlement["username"] != (string)claims["plainClaims"]?["username"])
                {
                    return Error(null, 4, "Entitlement token is for another user");
                }
                var device = _device;
                var untrusted = (string)p["untrustedClaimsToken"];
                if (untrusted != null)
                {
                    try
                    {
                        device = (JObject)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(untrusted)))["plain"];
                    }
                    catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidCastException)
                    {
                        return Error(null, 9, "Untrusted claims token unreadable");
                    }
                }
                LogChanges(claims, device);
                _claims = claims;
                _entitlement = entitlement;
                _device = device;
                _g.Log($"{(login ? "login" : "update-tokens")} accepted: user {claims["plainClaims"]?["username"]}, claims {claims["tokenId"]}, entitlement {entitlement["tokenId"]}, version {p["version"]}");
                return new JObject { ["jsonrpc"] = "2.0", ["result"] = true };
            }

            /// <summary>Logs what the client's new tokens carry beyond the old ones (answers to remedies, changed device claims).</summary>
            private void LogChanges(JObject claims, JObject device)
            {
                if (_claims != null && claims["plainClaims"] is JObject plain)
                {
                    foreach (var claim in plain.Properties().Where(c => _claims["plainClaims"]?[c.Name] == null))
                    {
                        _g.Log($"new claim {claim.Name} = {claim.Value.ToString(Formatting.None)}");
                    }
                }
                if (_device != null && device != null && !JToken.DeepEquals(device, _device))
                {
                    _g.Log("device claims changed: " + device.ToString(Formatting.None));
                }
                if (device?["reason"] != null && !JToken.DeepEquals(device["reason"], _device?["reason"]))
                {
                    _g.Log("reason given: " + device["reason"].ToString(Formatting.None));
                }
            }

            private async Task Notify()
            {
                try
                {
                    await SendNotifications();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    _g.Log("notifications stopped: " + e.Message);
                }
            }

            private async Task SendNotifications()
            {
                foreach (var n in _g._site.Notifications)
                {
                    await Task.Delay(TimeSpan.FromSeconds(n.DelaySeconds));
                    var parameters = (JObject)n.Params.DeepClone();
                    foreach (var value in parameters.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String))
                    {
                        value.Value = ((string)value.Value)
                            .Replace("$claimsTokenId", (string)_claims["tokenId"])
                            .Replace("$entitlementTokenId", (string)_entitlement["tokenId"])
                            .Replace("$username", (string)_claims["plainClaims"]?["username"]);
                    }
                    await SendRpc(new JObject { ["jsonrpc"] = "2.0", ["method"] = n.Method, ["params"] = parameters });
                }
            }
        }
    }
}
