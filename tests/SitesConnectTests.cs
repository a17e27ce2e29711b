/*
 * End-to-end tests that start the controller and the tunnel driver with StandInProcess, then the
 * client pointed at the driver's port, and drive the client's UI connection over JSON-RPC
 * notifications. The tests then check the UI model and the text each process prints. Run owns the
 * processes for one test and releases them in reverse order of creation. Run.Printed polls a
 * process log until a line appears the requested number of times. The last test skips the
 * processes: it uses reflection on VpnSite to feed tunnel control packets, including the
 * 10-byte-header fragments built by Fragments, straight to a recording tunnel device.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Openssl;
using Shared.Vpn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// After sign-in the sites of the stand-in controller are deployed to the stand-in tunnel
    /// driver, which connects each through its gateway; the client logs in to every gateway over
    /// the control channel carried through the tunnel.
    /// </summary>
    public class SitesConnectTests
    {
        /// <summary>
        /// The controller configuration uses single quotes so it can be written inside a verbatim
        /// string; they become double quotes in Run. LAB and FAR are placeholders replaced by text
        /// that is spliced in. With lab ", 'refuseClientCertificate': true" the Lab gateway object
        /// becomes { 'name': 'gw-lab', 'refuseClientCertificate': true }. Replacing FAR with an
        /// empty string leaves two sites.
        /// </summary>
        private const string Config = @"{
  'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'default': true } ],
  'users': [ { 'username': 'alice', 'password': 'wonderland', 'provider': 'local', 'firstName': 'Alice' } ],
  'sites': [
    { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw-office' } ],
      'routes': [ '10.1.0.0/16' ], 'allocatedIp': { 'v4': '100.64.1.10' } },
    { 'name': 'Lab', 'id': '9a3f1e2d-7c6b-4d5a-8e9f-0a1b2c3d4e02', 'gateways': [ { 'name': 'gw-lab' LAB } ],
      'routes': [ '10.2.0.0/16' ], 'allocatedIp': { 'v4': '100.64.2.10' } }
    FAR
  ]
}";

        /// <summary>
        /// A third site whose only gateway is marked down, spliced in after Lab. The leading comma
        /// keeps the sites array valid JSON.
        /// </summary>
        private const string Far = @", { 'name': 'Far', 'id': '5c4b3a29-1807-4f6e-9d5c-4b3a29180703', 'gateways': [ { 'name': 'gw-far', 'down': true } ],
      'routes': [ '10.3.0.0/16' ], 'allocatedIp': { 'v4': '100.64.3.10' } }";

        /// <summary>The stand-ins and the client, started as a user would.</summary>
        private sealed class Run : IDisposable
        {
            public readonly StandInProcess Controller;
            /// <summary>
            /// Built by a field initializer, so the driver is already running before the
            /// constructor body reads its address for the client.
            /// </summary>
            public readonly StandInProcess Driver = new StandInProcess("TunDriver", "{ \"port\": 0 }");
            public readonly ClientProcess Client;
            public readonly UiConnection Ui;

            public Run(string lab = "", string far = "")
            {
                // The placeholders are replaced before the quotes are swapped, so the inserted
                // text may also use single quotes.
                Controller = new StandInProcess("Controller", Config.Replace("LAB", lab).Replace("FAR", far).Replace('\'', '"'));
                // The tundriver address is split on ':' and the second part is taken, the port,
                // which the client receives as its --tun-port argument.
                Client = new ClientProcess("client", "--tun-port", Driver.Addresses["tundriver"].Split(':')[1]);
                Ui = Client.ConnectUi();
            }

            /// <summary>Waits until the stand-in has printed the text at least that often (its output is read as it comes).</summary>
            public static void Printed(StandInProcess process, string text, int times = 1)
            {
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Splitting on the text gives one more piece than there are non-overlapping
                // occurrences, so Length - 1 is the count. The log is re-read on each pass, every
                // 100 ms, for up to 10 seconds.
                while (process.Log().Split(text).Length - 1 < times && DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // Checked once more after the loop, so a timeout fails the test with a message
                // instead of returning silently.
                Assert.True(process.Log().Split(text).Length - 1 >= times, $"'{text}' not printed {times} times");
            }

            /// <summary>
            /// Releases the objects in reverse order of creation: the UI connection and the client
            /// go before the processes they talk to.
            /// </summary>
            public void Dispose()
            {
                Ui.Dispose();
                Client.Dispose();
                Driver.Dispose();
                Controller.Dispose();
            }
        }

        private static void SignInEmpower(Run run)
        {
            var ui = run.Ui;
            // The ready notification names the empower UI and asks for automatic login; it is sent
            // before SignIn.
            ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
            ui.SignIn(run.Controller.Addresses["controller"], "alice", "wonderland");
        }

        /// <summary>
        /// Maps each entry under viewData.sites to its connected flag by name. It yields null if
        /// the model has no such entry, and ToDictionary throws if two sites share a name.
        /// </summary>
        private static Dictionary<string, bool> Sites(JObject model) =>
            model["viewData"]?["sites"]?.ToDictionary(site => (string)site["name"], site => (bool)site["connected"]);

        [Fact]
        public void SitesConnectAfterSignInAndLogoutUndeploysThem()
        {
            using (var run = new Run())
            {
                SignInEmpower(run);
                // Blocks until the UI publishes a model whose view is connected, with 30 as the
                // limit, and keeps that model for the checks that follow.
                var model = run.Ui.WaitForModel(m => (string)m["view"] == "connected", 30);
                Assert.Equal(new Dictionary<string, bool> { ["Lab"] = true, ["Office"] = true }, Sites(model));
                Assert.True((bool)model["tunSettings"]["connected"]);
                // tunIp4 joins the allocated v4 addresses of both sites with a comma, Office
                // first.
                Assert.Equal("100.64.1.10,100.64.2.10", (string)model["tunSettings"]["tunIp4"]);
                // Both gateway logins must appear in the controller log, not just in the UI model.
                Run.Printed(run.Controller, "gateway Office/gw-office login accepted: user alice");
                Run.Printed(run.Controller, "gateway Lab/gw-lab login accepted: user alice");

                // After logout the view returns to login, and the driver and both gateways must
                // report the teardown.
                run.Ui.Rpc.NotificationWithObject("logout", new object[0]);
                run.Ui.WaitForModel(m => (string)m["view"] == "login");
                Run.Printed(run.Driver, "undeployed");
                Run.Printed(run.Controller, "gateway Office/gw-office closed");
                Run.Printed(run.Controller, "gateway Lab/gw-lab closed");
            }
        }

        [Fact]
        public void RefusedAndDownGatewaysLeaveTheOtherSitesConnected()
        {
            // Lab gets a gateway that refuses the client certificate, and Far is added with its
            // gateway down, so only Office can connect.
            using (var run = new Run(", 'refuseClientCertificate': true", Far))
            {
                SignInEmpower(run);
                // A longer limit, 38, is passed here than in the other tests.
                var model = run.Ui.WaitForModel(m => (string)m["view"] == "partiallyconnected", 38);
                Assert.Equal(new Dictionary<string, bool> { ["Far"] = false, ["Lab"] = false, ["Office"] = true }, Sites(model));
                // Exactly one connection to Office is counted, so the failures of the other two
                // sites must not make the client reconnect the site that worked.
                Assert.Equal(1, run.Controller.Log().Split("gateway Office/gw-office connected").Length - 1);
                // The gateway's refusal reaches the client as the site's BadCertificate (7) error.
                Assert.Matches("Lab: [^;]*Status: disconnected, Error: [A-Z_]+, ErrorCode: 7,", run.Client.Output.ToString());
            }
        }

        /// <summary>The Legacy UI signs in through its tasks and lists the sites as services.</summary>
        [Fact]
        public void LegacyListsServicesAndReinitializeReconnectsThem()
        {
            using (var run = new Run())
            {
                // The ready notification carries no arguments, so the client runs its task-driven
                // sign-in.
                run.Ui.Rpc.NotificationWithObject("ready", null);
                // Each pending task is answered with the object stored under its type, turned into
                // a JObject for setTaskResult.
                var answers = new Dictionary<string, object>
                {
                    ["user_approval"] = new { },
                    ["setDisplayName"] = new { displayName = "Test device" },
                    ["controllerUrl"] = new { inputtedControllerUrl = run.Controller.Addresses["controller"] },
                    ["trustCertificate"] = new { trustCertificate = true },
                    ["identityProvider"] = new { selectedProvider = "local" },
                    ["credentials"] = new { username = "alice", password = "wonderland" }
                };
                // The predicate runs on every model the UI publishes, and a task can appear in
                // several of them. HashSet.Add returns false for an id already seen, so each task
                // is answered only once.
                var answered = new HashSet<string>();
                var model = run.Ui.WaitForModel(m =>
                {
                    foreach (var task in m["tasks"].Where(t => answers.ContainsKey((string)t["type"]) && answered.Add((string)t["id"])))
                    {
                        run.Ui.Rpc.NotificationWithObject("setTaskResult", new { id = (string)task["id"], result = JObject.FromObject(answers[(string)task["type"]]) });
                    }
                    // The answering is a side effect of the wait; the wait itself ends only when
                    // status reads connected.
                    return (string)m["status"] == "connected";
                }, 30);
                // Each service is flattened to name:connected:gateway, and the expected order
                // lists Lab before Office.
                Assert.Equal(new[] { "Lab:True:gw-lab", "Office:True:gw-office" },
                    model["services"].Select(s => $"{s["name"]}:{s["connected"]}:{s["gateway"]}"));

                run.Ui.Rpc.NotificationWithObject("reinitializeConnections", new object[0]);
                // First the status must leave connected, then come back. Otherwise the second wait
                // could be satisfied by the model from before the reinitialize.
                run.Ui.WaitForModel(m => (string)m["status"] != "connected");
                run.Ui.WaitForModel(m => (string)m["status"] == "connected", 30);
                // A new tunnel to each gateway, and the client logged in again.
                foreach (var gateway in new[] { "Office/gw-office", "Lab/gw-lab" })
                {
                    // A count of 2 means a second connection and login per gateway in addition to
                    // those from sign-in.
                    Run.Printed(run.Controller, $"gateway {gateway} connected: client certificate", 2);
                    Run.Printed(run.Controller, $"gateway {gateway} login accepted", 2);
                }
            }
        }

        /// <summary>
        /// A JSON-RPC text of 65532 bytes as the gateway sends it: fragments of 65529 bytes at most
        /// ([4] inner subtype 7, [5] compression 0, [6..9] bytes still to come), so the last one holds 3.
        /// </summary>
        internal static List<byte[]> Fragments(out string text)
        {
            const string head = "{\"jsonrpc\":\"2.0\",\"method\":\"on_display_message\",\"params\":{\"message\":\"";
            // The filler is sized so head plus filler plus the closing three characters is exactly
            // 65532 ASCII bytes.
            text = head + new string('m', 65532 - head.Length - 3) + "\"}}";
            var data = Encoding.ASCII.GetBytes(text);
            var fragments = new List<byte[]>();
            // For 65532 bytes this makes two fragments: 65529 bytes of data starting at pos 0,
            // then 3 starting at pos 65529.
            for (var pos = 0; pos < data.Length; pos += 65529)
            {
                var length = Math.Min(65529, data.Length - pos);
                // A 10-byte header precedes the data, so the first fragment is 65539 bytes and the
                // second 13.
                var fragment = new byte[10 + length];
                fragment[0] = 0xFA;
                fragment[1] = 8;
                // The two bytes at offset 2 count everything after the first four bytes: 6 header
                // bytes plus data. That is 65535 for the first fragment, which just fits the
                // ushort, and 9 for the second.
                BinaryPrimitives.WriteUInt16BigEndian(fragment.AsSpan(2), (ushort)(6 + length));
                // Byte 5, the compression flag, is left at the array's default of zero.
                fragment[4] = 7;
                // Bytes still to come after this fragment: 65532 - 0 - 65529 = 3 for the first,
                // and 0 for the last, which marks the message as complete.
                BinaryPrimitives.WriteInt32BigEndian(fragment.AsSpan(6), data.Length - pos - length);
                Array.Copy(data, pos, fragment, 10, length);
                fragments.Add(fragment);
            }
            return fragments;
        }

        /// <summary>
        /// An ITunDevice that accepts every packet, ignores status changes and restarts, and
        /// records the text of each SendTo call in order.
        /// </summary>
        private sealed class Tun : ITunDevice
        {
            public readonly List<string> Messages = new List<string>();
            public bool WritePacket(byte[] pkt, int len) => true;
            public void SetSiteStatus(string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion) { }
            public void Restart() { }
            public void SendTo(string site, string msg) => Messages.Add(msg);
        }

        /// <summary>
        /// The packet loop hands each control packet read from the tunnel to the site: UTF-8 text
        /// and a message in fragments reach the tunnel device whole.
        /// </summary>
        [Fact]
        public void ControlMessagesReachTheTunnelDeviceWhole()
        {
            // Built with empty lists and null values; only the control-packet path is exercised
            // here.
            var site = new VpnSite("Office", "100.64.1.10", null, new List<string>(), new List<VpnGateway>(), new List<string>(), null, false);
            var tun = new Tun();
            // The private tunnel field is replaced so that messages the site delivers land in the
            // recording device.
            typeof(VpnSite).GetField("_tun", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(site, tun);
            var handle = typeof(VpnSite).GetMethod("HandleControlPacket", BindingFlags.NonPublic | BindingFlags.Instance);
            const string greeting = "{\"jsonrpc\":\"2.0\",\"method\":\"on_display_message\",\"params\":{\"message\":\"Grüße\"}}";
            // A single unfragmented packet: a five-byte header with the 7 that the fragments carry
            // at byte 4 as their inner subtype, followed by UTF-8 text whose ü and ß test
            // multi-byte decoding.
            var packet = new byte[] { 0xFA, 7, 0, 0, 0 }.Concat(Encoding.UTF8.GetBytes(greeting)).ToArray();
            handle.Invoke(site, new object[] { packet, packet.Length, false });
            var fragments = Fragments(out var text);
            foreach (var fragment in fragments)
            {
                // Every fragment goes through the same private method. Only after the last one,
                // with zero bytes to come, should one message appear.
                handle.Invoke(site, new object[] { fragment, fragment.Length, false });
            }
            // Exactly two messages, in order: the greeting, then the 65532-byte text rebuilt whole
            // from its fragments.
            Assert.Equal(new[] { greeting, text }, tun.Messages);
        }
    }
}
