/*
 * Covers Lite mode from two sides. The first two tests run the controller process and the lite
 * client together and drive its UI over RPC: sign in, watch sites connect through the proxy
 * device, check routes, DNS and the update link in the controller log and the client output, then
 * log out. The last three build a ProxyTunDevice in this process. StartGateway supplies a TLS
 * listener on loopback that reports each tunnel as "opened" and "closed", and Deployment
 * serializes a one-site deployment aimed at a chosen port. Config is written with single quotes,
 * which are replaced with double quotes before use.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Communication.Rpc;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Lite mode: the sites run in the client process through the proxy device (VpnProxySite over
    /// the sdp_proxy stand-in) instead of a tunnel-driver service, and client updates are shown as a link.
    /// </summary>
    public class LiteTests
    {
        /// <summary>
        /// Office routes by a plain route list, while Lab uses entitlement-based routing with IPv4
        /// and IPv6 gateway routes and both address families. The installer script would leave a
        /// file behind if it ever ran, which the update test checks it does not.
        /// </summary>
        private const string Config = @"{
  'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'default': true } ],
  'users': [ { 'username': 'alice', 'password': 'wonderland', 'provider': 'local', 'firstName': 'Alice' } ],
  'sites': [
    { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw-office' } ],
      'routes': [ '10.1.0.0/16' ], 'allocatedIp': { 'v4': '100.64.1.10' } },
    { 'name': 'Lab', 'id': '9a3f1e2d-7c6b-4d5a-8e9f-0a1b2c3d4e02', 'gateways': [ { 'name': 'gw-lab' } ],
      'entitlementBasedRouting': true, 'gatewayRoutes': [ '10.2.5.0/24', '2001:db8:5::/48' ], 'allocatedIp': { 'v4': '100.64.2.10', 'v6': 'fd00:2::10' } }
  ],
  'dnsServers': [ '10.1.0.53' ], 'dnsSearchDomains': [ 'office.example', 'dns.server.10.1.0.53' ],
  'installer': '#!/bin/sh\necho installed > $(dirname $0)/../installed\n'
}";

        /// <summary>
        /// A model with no viewData or no sites gives an empty array. Names are sorted, so with
        /// both sites connected the result is always ["Lab", "Office"], whatever order the model
        /// lists them in.
        /// </summary>
        private static string[] ConnectedSites(JObject model) =>
            (model["viewData"]?["sites"] as JArray ?? new JArray()).Where(s => (bool)s["connected"]).Select(s => (string)s["name"]).OrderBy(n => n).ToArray();

        /// <summary>
        /// Each FreePort call picks its own port, one for the proxy and one for the PAC server.
        /// </summary>
        private static ClientProcess StartLite() =>
            new ClientProcess("lite", "--proxy-port", ClientProcess.FreePort().ToString(), "--pac-port", ClientProcess.FreePort().ToString());

        [Fact]
        public void SitesConnectThroughTheProxyDeviceUntilLogout()
        {
            using (var controller = new StandInProcess("Controller", Config.Replace('\'', '"')))
            using (var client = StartLite())
            using (var ui = client.ConnectEmpower())
            {
                // Lite shows its login view first, and the model reports its client type as Lite.
                var model = ui.WaitForModel(m => (string)m["view"] == "login");
                Assert.Equal("Lite", (string)model["appSettings"]["clientType"]);
                // The login model just taken by WaitForModel is put back into ui.Models before
                // signing in.
                ui.Models.Add(model);
                ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");

                // Sign-in succeeds only once both sites report connected in the same model.
                ui.WaitForModel(m => ConnectedSites(m).SequenceEqual(new[] { "Lab", "Office" }));
                Assert.True(SpinWait.SpinUntil(() => controller.Log().Contains("gateway Office/gw-office login accepted: user alice") &&
                                                     controller.Log().Contains("gateway Lab/gw-lab login accepted: user alice"), 10000));
                // The gateway's ROUTES packet reached the site through the proxy's control callback.
                Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(client.Output.ToString(), "route 10.2.5.0/24 via gateway [0-9]"), 10000), client.OutputTail());
                // The IPv6 gateway route of Lab must arrive the same way as the IPv4 one above.
                Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(client.Output.ToString(), "route 2001:db8:5::/48 via gateway [0-9]"), 10000), client.OutputTail());
                // A mapped search domain without a domain part is taken whole.
                Assert.True(SpinWait.SpinUntil(() => client.Output.ToString().Contains("DNS rewriter: servers '10.1.0.53', domains 'office.example,dns.server.10.1.0.53'"), 10000), client.OutputTail());

                // Logout is a notification, so its effect is checked by the return to the login
                // view and by the controller log.
                ui.Rpc.Notification("logout");
                ui.WaitForModel(m => (string)m["view"] == "login");
                Assert.True(SpinWait.SpinUntil(() => controller.Log().Contains("gateway Office/gw-office closed"), 10000));
            }
        }

        [Fact]
        public void OfferedUpdateIsShownAsALinkOnly()
        {
            using (var controller = new StandInProcess("Controller", Config.Replace('\'', '"')))
            using (var client = StartLite())
            using (var ui = client.ConnectEmpower())
            {
                ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");
                // Waits for a user action in the update state show-link, then takes that action
                // from the model.
                var update = ui.WaitForModel(m => (m["viewData"]?["userActions"] as JArray)?.Any(a => (string)a["updateState"] == "show-link") == true)
                    ["viewData"]["userActions"].First(a => (string)a["updateState"] == "show-link");
                // The expected link comes from the controller's saml-idp address: its /saml/idp
                // ending is replaced with /download/installer.sh, so an address ending in
                // /saml/idp yields the same address ending in /download/installer.sh.
                Assert.Equal(controller.Addresses["saml-idp"].Replace("/saml/idp", "/download/installer.sh"), (string)update["updateLink"]);
                Assert.Equal(true, ui.Call("respondClientUpdate", (string)update["id"]));
                // An unknown action id is rejected with an RPC error instead of being ignored.
                Assert.Throws<RpcException>(() => ui.Rpc.Request<object>("respondClientUpdate", "no-such-id"));
                // Responding to the link never fetches the installer: the controller log has no
                // such request, and no installer folder exists in the client's data folder.
                Assert.DoesNotContain("GET /download/installer.sh", controller.Log());
                Assert.False(Directory.Exists(Path.Combine(client.DataFolder, "installer")));
            }
        }

        /// <summary>A gateway on loopback for the proxy device in this process: TLS only; notes each tunnel opened and closed.</summary>
        private static TcpListener StartGateway(BlockingCollection<string> events, out string caPem)
        {
            var ca = ShimTests.MakeCa("Gateway CA");
            var key = RSA.Create(2048);
            // The server certificate is issued by a fresh CA for each call, and that CA's PEM is
            // returned so a device can be told to trust exactly this gateway.
            var cert = ShimTests.Issue(ca, "gateway", key).CopyWithPrivateKey(key);
            caPem = ca.ExportCertificatePem();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop runs in the background for the listener's lifetime and ends only
            // when accepting throws, as it does after Stop.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using var ssl = new SslStream(client.GetStream());
                        try
                        {
                            // "opened" is recorded only after the TLS handshake succeeds, so a
                            // device that cannot complete it leaves no event.
                            await ssl.AuthenticateAsServerAsync(cert);
                            events.Add("opened");
                            // Incoming data is read and thrown away until the peer closes (a read
                            // of 0) or an IOException ends the stream; then "closed" is recorded.
                            while (await ssl.ReadAsync(new byte[4096]) > 0)
                            {
                            }
                        }
                        catch (IOException)
                        {
                        }
                        events.Add("closed");
                    });
                }
            });
            return listener;
        }

        private static string Deployment(int port, params string[] routes) =>
            Serializer.ToJson(new VpnDeployment
            {
                Sites = { new VpnSite("Office", "100.64.1.10", null, routes.ToList(),
                    new List<VpnGateway> { new VpnGateway { Id = "gw-office", Hostname = "127.0.0.1", Port = port, Protocol = "tls", Weight = 1 } },
                    new List<string>(), null, false) }
            });

        private static ProxyTunDevice NewDevice() =>
            new ProxyTunDevice(null, "localhost", (ushort)ClientProcess.FreePort(), (ushort)ClientProcess.FreePort(), 1);

        [Fact]
        public void ControlMessageToASiteWithoutTunnelIsAControlChannelError()
        {
            using (var device = NewDevice())
            {
                var errors = new List<string>();
                device.OnControlChannelErrorReceived += errors.Add;
                var message = new TunDriverControlChannelMessageContract { SiteId = "Office", Message = JObject.Parse("{'jsonrpc':'2.0','method':'ping'}") };
                // Nothing deployed yet, then a site whose gateway does not answer.
                device.SendControlChannelMessage(message);
                // The gateway port comes from FreePort with nothing listening, so the site has no
                // working tunnel.
                device.Deploy(Deployment(ClientProcess.FreePort(), "10.1.0.0/16"), "", "");
                device.SendControlChannelMessage(message);
                // Each failed send raises OnControlChannelErrorReceived with the site id, so two
                // failures give Office twice.
                Assert.Equal(new[] { "Office", "Office" }, errors);
            }
        }

        [Fact]
        public void NewDeploymentClosesTheTunnelsOfTheOldOne()
        {
            var events = new BlockingCollection<string>();
            var gateway = StartGateway(events, out var ca);
            var port = ((IPEndPoint)gateway.LocalEndpoint).Port;
            try
            {
                using (var device = NewDevice())
                {
                    // The CA PEM from StartGateway lets the device's TLS check accept the test
                    // gateway.
                    device.Deploy(Deployment(port, "10.1.0.0/16"), "", ca);
                    Assert.True(events.TryTake(out var first, 10000));
                    Assert.Equal("opened", first);
                    // The second deployment adds a route, so the device replaces the Office tunnel
                    // rather than keeping it.
                    device.Deploy(Deployment(port, "10.1.0.0/16", "10.3.0.0/16"), "", ca);
                    // Each Take gets its own 10-second token. The closing of the old tunnel and
                    // the opening of the new one may arrive in either order, so they are sorted
                    // before the comparison.
                    var next = new[] { events.Take(new CancellationTokenSource(10000).Token), events.Take(new CancellationTokenSource(10000).Token) };
                    Assert.Equal(new[] { "closed", "opened" }, next.OrderBy(e => e));
                }
            }
            finally
            {
                // Stopping the gateway ends its accept loop even when an assertion failed.
                gateway.Stop();
            }
        }

        /// <summary>The proxy's control callback hands each packet to the site: UTF-8 text and a message in fragments arrive whole.</summary>
        [Fact]
        public void FragmentedControlMessageReachesTheControlChannelWhole()
        {
            using (var device = new ProxyTunDevice(null, "127.0.0.1", (ushort)ClientProcess.FreePort(), (ushort)ClientProcess.FreePort(), 1))
            {
                var messages = new List<string>();
                device.OnControlChannelMessageReceived += (site, message) => messages.Add(((JObject)message).ToString(Newtonsoft.Json.Formatting.None));
                // The site has no gateways; packets are handed straight to HandleControlPacket, so
                // no tunnel is needed.
                var proxySite = new VpnProxySite(new VpnSite("Office", "100.64.1.10", null, new List<string>(), new List<VpnGateway>(), new List<string>(), null, false), device);
                const string greeting = "{\"jsonrpc\":\"2.0\",\"method\":\"on_display_message\",\"params\":{\"message\":\"Grüße\"}}";
                var json = System.Text.Encoding.UTF8.GetBytes(greeting);
                // The byte after 0 is the body length plus one, counted in bytes, so ü and ß count
                // two each. The cast keeps only the low 8 bits, so this form fits bodies under 255
                // bytes.
                var packet = new byte[] { 0xFA, 7, 0, (byte)(json.Length + 1), 0 }.Concat(json).ToArray();
                proxySite.HandleControlPacket(packet, packet.Length, true);
                // Fragments supplies the packets of one message split across several packets, and
                // returns the text they should join into.
                var fragments = SitesConnectTests.Fragments(out var text);
                foreach (var fragment in fragments)
                {
                    proxySite.HandleControlPacket(fragment, fragment.Length, true);
                }
                // Messages arrive in the order the packets were fed, each as a whole JSON object,
                // compared in compact form.
                Assert.Equal(new[] { greeting, text }, messages);
            }
        }
    }
}
