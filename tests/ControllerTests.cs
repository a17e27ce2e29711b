/*
 * Unit tests for parsing what the controller sends, with no process or network involved. Tokens
 * are built by hand as three dot-separated segments: a base64 JSON header, a plain or
 * zlib-compressed payload, and a fixed third segment. The tests run them through TokenParser,
 * together with a full authorization response. The tests also cover controller URL normalization
 * with its embedded base64url config, and the doubling schedule of the backoff timeout.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Shared.Client;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Utility.Json;
using Xunit;

namespace Tests
{
    public class ControllerTests
    {
        private static string B64(byte[] bytes) => Convert.ToBase64String(bytes);

        private static byte[] Zlib(string text)
        {
            // The ZLibStream has to be disposed before ToArray, because disposing writes the rest
            // of the compressed data. ToArray still works after the MemoryStream is closed by that
            // dispose.
            using (var output = new MemoryStream())
            {
                using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    zlib.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Standard base64 is used, with padding and without URL-safe characters. The third segment
        /// is a fixed placeholder, so only the header and payload are parsed.
        /// </summary>
        private static string Token(string header, byte[] payload) =>
            $"{B64(Encoding.UTF8.GetBytes(header))}.{B64(payload)}.c2ln";

        [Fact]
        public void ParsesClaimsTokenPlainAndCompressed()
        {
            const string payload = "{\"tokenId\":\"t-1\",\"distinguishedName\":\"CN=alice\",\"expires\":\"2030-01-02T03:04:05Z\"," +
                                   "\"plainClaims\":{\"firstName\":\"Alice\",\"lastName\":\"Smith\",\"username\":\"alice\"}}";
            // Only the header's zip marker tells the parser to inflate the payload. Both forms
            // must give the same claims.
            var compressed = Token("{\"alg\":\"none\",\"zip\":\"DEF\"}", Zlib(payload));
            var plain = Token("{\"alg\":\"none\"}", Encoding.UTF8.GetBytes(payload));

            foreach (var raw in new[] { compressed, plain })
            {
                var token = TokenParser.ParseClaimsToken(raw);
                Assert.Equal(raw, token.Token);
                Assert.Equal("t-1", token.Info.TokenId);
                Assert.Equal("CN=alice", token.Info.DistinguishedName);
                Assert.Equal("Alice", token.Info.FirstName);
                Assert.Equal("alice", token.Info.Username);
                // The year is compared in UTC so that the local time zone cannot move the expiry
                // into another year.
                Assert.Equal(2030, token.Info.ExpirationTime.ToUniversalTime().Year);
            }
            // A string with two segments is not a token, and the parser must reject it with
            // FormatException.
            Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken("only.two"));
        }

        [Fact]
        public void ParsesAuthorizationResponse()
        {
            // The header here is empty, yet the payload is compressed. The assertions below only
            // pass if this entitlement payload is read correctly.
            var entitlement = Token("{}", Zlib(
                "{\"tokenId\":\"e-1\",\"allocatedIp\":{\"v4\":\"10.0.0.7\",\"v6\":null},\"expires\":\"2030-01-01T00:00:00Z\"," +
                "\"entitlements\":[{\"displayName\":\"Web\",\"conditions\":[\"always\"],\"actions\":[{\"action\":\"allow\"," +
                "\"subtype\":\"tcp_up\",\"hosts\":[\"10.1.0.0/16\"],\"ports\":[\"443\"],\"types\":[]}],\"appShortcut\":{\"colorCode\":3}}]}"));
            var json = "{\"sites\":[{\"entitlementToken\":\"" + entitlement + "\",\"siteName\":\"hq\",\"siteId\":\"s-1\"," +
                       "\"tokenVersion\":2,\"apiVersion\":17,\"routing\":{\"routes\":[\"10.1.0.0/16\"],\"excludedRoutes\":[]," +
                       "\"entitlementBasedRouting\":true},\"gateways\":[{\"host\":\"gw1.example.test\",\"name\":\"gw1\",\"weight\":100}]," +
                       "\"vpnProtocol\":\"DTLS\",\"spaKey\":\"k\"}],\"ringfenceRules\":[],\"deviceRingfence\":true," +
                       "\"tamperProofing\":true,\"clientUpdateUrl\":\"https://u.example.test\",\"messageOfTheDay\":\"hello\"}";

            var data = TokenParser.ParseAuthorizationData(Serializer.ToObject<AuthorizationResponseContract>(json));

            var token = Assert.Single(data.Tokens);
            Assert.Equal(entitlement, token.Raw);
            Assert.Equal("e-1", token.EntitlementInfo.TokenId);
            Assert.Equal("10.0.0.7", token.EntitlementInfo.AllocatedIpv4);
            // Tuples compare several fields in one assertion, each in the order given.
            Assert.Equal(("hq", "s-1", 17, true), (token.SiteInfo.Name, token.SiteInfo.Id, token.SiteInfo.ApiVersion, token.SiteInfo.EntitlementBasedRouting));
            var gateway = Assert.Single(token.SiteInfo.Gateways);
            // The gateway's bare host becomes a wss URL with the session path added.
            Assert.Equal(new Uri("wss://gw1.example.test/session/ws"), gateway.ControlChannelUrl);
            Assert.Equal(ConnectionHandshake.Dtls, gateway.VpnProtocol);
            var entry = Assert.Single(Assert.Single(data.UiInfos).Entitlements);
            Assert.Equal(("Web", 3, "443"), (entry.DisplayName, entry.AppShortcut.ColorCode, entry.Actions[0].Ports[0]));
            // Device ringfencing without rules adds the rule that blocks all incoming traffic.
            Assert.Equal("block", Assert.Single(data.RingfenceRules).Actions[0].Action);
            Assert.Equal(("hello", "https://u.example.test", true), (data.MessageOfTheDay, data.ClientUpdateUrl, data.TamperProofing));
        }

        [Fact]
        public void NormalizesControllerUrlAndRejectsBadOnes()
        {
            // The base64 is turned into unpadded base64url: trailing '=' is removed, '+' becomes
            // '-' and '/' becomes '_'.
            var config = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"identityProviderName\":\"local\",\"caFingerprint\":\"ab:cd\"}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');

            // The input has a leading space, a mixed-case host and no scheme. The path segment
            // carries the config, which comes back through urlConfig.
            var url = UrlFormatter.NormalizedControllerUrl(" Ctrl.Example.test:8443/" + config, out var urlConfig);

            // The host is lowercased, https is added and the config path is removed, leaving only
            // the root.
            Assert.Equal(new Uri("https://ctrl.example.test:8443/"), url);
            Assert.Equal("ctrl.example.test:8443", UrlFormatter.UserifyControllerUrl(url));
            var contract = UrlFormatter.ParseUrlConfig(urlConfig);
            Assert.Equal(("local", "ab:cd"), (contract.IdentityProviderName, contract.CaFingerprint));
            // Without an explicit port, the user-facing form is just the host.
            Assert.Equal("ctrl.example.test", UrlFormatter.UserifyControllerUrl(UrlFormatter.NormalizedControllerUrl("https://ctrl.example.test")));
            // A non-https scheme, a host with spaces and an empty string are each rejected with
            // null, not with an exception.
            Assert.Null(UrlFormatter.NormalizedControllerUrl("ftp://ctrl.example.test"));
            Assert.Null(UrlFormatter.NormalizedControllerUrl("not a host"));
            Assert.Null(UrlFormatter.NormalizedControllerUrl(""));
        }

        [Fact]
        public void BackoffDoublesUpToTheLimit()
        {
            var timeout = TimeoutSettings.CreateBackoffTimeout();
            // The timeout is activated at time 0, and the loop below asks it once per simulated
            // second.
            timeout.ActivateTimeout(0);
            var last = 0;
            var waits = new System.Collections.Generic.List<int>();
            for (var second = 1; second <= 400; second++)
            {
                if (timeout.HasTimedOut(second))
                {
                    // Each entry is the gap since the previous timeout. Timeouts at 2, 6, 14, 30,
                    // 62, 122 and 182 give gaps 2, 4, 8, 16, 32, 60 and 60.
                    waits.Add(second - last);
                    last = second;
                }
            }
            // Only the first seven gaps are checked. The cap shows in the two 60s, where the next
            // doubling would have been 64.
            Assert.Equal(new[] { 2, 4, 8, 16, 32, 60, 60 }, waits.GetRange(0, 7));
        }
    }
}
