/*
 * Unit tests of the client's site and gateway logic, built without any processes. Simple classes
 * record what the code under test does: a gateway logic that counts Process calls and notes
 * Dispose, and a factory that keeps every logic it creates. Statuses turns tuples into the Sites
 * snapshot that SitesLogic consumes, and each test passes a rising time value. Fake uses
 * DispatchProxy to build any interface whose calls are answered by one lambda over the method and
 * its arguments. PipeEnd is an in-memory text pipe that lets a TunDriver run against messages the
 * test writes and reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Interfaces;
using Shared.Service.Interfaces;
using Xunit;
using GatewayEntry = Shared.Client.Logic.Components.Gateway.Types.Gateway;

namespace Tests
{
    public class SitesTests
    {
        /// <summary>
        /// Status is always Idle. Processed and Disposed let the tests see when SitesLogic drives
        /// or drops this logic.
        /// </summary>
        private class FakeGatewayLogic : IGatewayLogic
        {
            public LogicStatus Status => LogicStatus.Idle;
            public string GatewayName { get; set; }
            public int Processed;
            public bool Disposed;
            public void Process(Time currentTime) => Processed++;
            public void AddTimeoutBuffer(int timeout) { }
            public void ChangeTimeoutBehavior(Timeout.Behavior behavior) { }
            public void ForceReconnect() { }
            public void Dispose() => Disposed = true;
        }

        private class FakeGatewayLogicFactory : IGatewayLogicFactory
        {
            public readonly List<FakeGatewayLogic> Created = new List<FakeGatewayLogic>();

            /// <summary>
            /// Names each logic after the gateway id it was made for, so tests can check which
            /// gateway a new logic follows.
            /// </summary>
            public IGatewayLogic CreateGatewayLogic(int protocolVersion, string site, string gatewayId, ClientAppSource clientAppSource)
            {
                var logic = new FakeGatewayLogic { GatewayName = gatewayId };
                Created.Add(logic);
                return logic;
            }
        }

        private static Sites Statuses(params (string site, string gateway, string status)[] entries)
        {
            var sites = new Sites();
            foreach (var (site, gateway, status) in entries)
            {
                // A later entry for the same site overwrites an earlier one.
                sites.Statuses[site] = new SiteStatus { GatewayName = gateway, Status = status };
            }

            return sites;
        }

        [Fact]
        public void SitesLogicFollowsTheSiteStatuses()
        {
            var factory = new FakeGatewayLogicFactory();
            // The 5 is the limit the later steps measure down time against.
            var logic = new SitesLogic(factory, 5);

            // At time 1.0 only site a has a gateway, so exactly one logic is created, and it is
            // processed once during the same call.
            logic.SynchronizeSites(Statuses(("a", "gw1", "up"), ("b", null, "disconnected")), 1.0);
            var first = Assert.Single(factory.Created);
            Assert.Equal(1, first.Processed);
            var sites = logic.GetSites(true);
            // A site with no gateway reports an empty ConnectedGateway, hence the trailing colon
            // in "b:False:".
            Assert.Equal(new[] { "a:True:gw1", "b:False:" },
                sites.ConvertAll(s => $"{s.Name}:{s.Connected}:{s.ConnectedGateway}"));
            // With false as the argument, the first site, a, reads as not connected even though
            // its status is up.
            Assert.False(logic.GetSites(false)[0].Connected);

            // The tunnel moved to another gateway: the old logic goes, a new one comes.
            logic.SynchronizeSites(Statuses(("a", "gw2", "connected"), ("b", null, "disconnected")), 2.0);
            Assert.True(first.Disposed);
            Assert.Equal("gw2", factory.Created[1].GatewayName);

            // Down for less than the logout timeout keeps the logic; longer drops it.
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 3.0);
            // Site a is first seen down at 3.0. At 6.0 that is 3 time units later, under the limit
            // of 5, so the gw2 logic survives. At 9.0 it is 6 units later, past the limit, so the
            // logic is disposed.
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 6.0);
            Assert.False(factory.Created[1].Disposed);
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 9.0);
            Assert.True(factory.Created[1].Disposed);
            // No logic was created for a down site, so only gw1 and gw2 ever existed.
            Assert.Equal(2, factory.Created.Count);
        }

        /// <summary>Answers every call on an interface through a function of the method and arguments.</summary>
        public class CallProxy : DispatchProxy
        {
            /// <summary>
            /// Set right after creation by Fake; every call on the proxied interface goes through
            /// it.
            /// </summary>
            public Func<MethodInfo, object[], object> Answer;
            protected override object Invoke(MethodInfo method, object[] args) => Answer(method, args);
        }

        private static T Fake<T>(Func<MethodInfo, object[], object> answer)
        {
            // DispatchProxy generates a type deriving from CallProxy that implements T. The cast
            // through object reaches the Answer field on that instance.
            var fake = DispatchProxy.Create<T, CallProxy>();
            ((CallProxy)(object)fake).Answer = answer;
            return fake;
        }

        [Fact]
        public void GatewayLogsInOnceTheClaimsTokenArrives()
        {
            var tokens = new TokenProvider { AuthorizationData = new AuthorizationData(new List<EntitlementToken>(), null, null, false, null, null) };
            var requests = new List<string>();
            // The property getter get_Connection reports a connected channel. Every method whose
            // name starts with Begin is recorded and returns a new request handler, and all other
            // calls return null.
            var client = Fake<IControlChannelClient>((method, args) =>
            {
                if (method.Name == "get_Connection") return Connection.Connected;
                if (!method.Name.StartsWith("Begin")) return null;
                requests.Add(method.Name);
                return new ControlChannelRequestHandler<bool>();
            });
            var factory = Fake<IControlChannelFactory>((method, args) => method.Name == "CreateControlChannelClient" ? client : null);
            var logic = new GatewayLogic("Office", "gw", factory, tokens, Fake<IUntrustedClaimsTokenConsumer>((method, args) => null),
                new ClientAppSource("Office"), TimeoutSettings.CreateBackoffTimeout());

            // Without a claims token nothing is sent and the gateway is not done.
            logic.Process(1.0);
            Assert.Empty(requests);
            Assert.Equal(LogicStatus.Working, logic.Status);

            // Once the token is present, the next Process sends exactly one request, the login.
            tokens.ClaimsToken = new ClaimsToken("claims", default);
            logic.Process(2.0);
            Assert.Equal(new[] { "BeginLogin" }, requests);
        }

        [Fact]
        public void GatewayControlChannelSpeaksTheRequestedProtocolVersion()
        {
            var gateway = new GatewayInfo { Name = "gw", ControlChannelUrl = new Uri("https://gw.office.example/") };
            var site = new SiteInfo("Office", "0b8e7d4c", 1, 4, new List<string>(), new List<string>(), new List<GatewayInfo> { gateway }, null, false);
            // The entitlement token carries the site, and so the gateway with its control channel
            // URL, for the factory to find by site and gateway name.
            var tokens = new TokenProvider
            {
                AuthorizationData = new AuthorizationData(new List<EntitlementToken> { new EntitlementToken("entitlement", default, site, null) }, null, null, false, null, null)
            };
            var versions = new List<int>();
            var channels = Fake<ITextMessageCommunicationFactory>((method, args) =>
            {
                // Records the sixth argument of whatever method is called on the communication
                // factory as the protocol version. The IOException then stops the connection
                // attempt there.
                versions.Add((int)args[5]);
                throw new IOException("no gateway here");
            });
            var factory = new GatewayLogicFactory(channels, new TimeoutSettings(), tokens, Fake<IUntrustedClaimsTokenConsumer>((method, args) => null),
                Fake<ICertificateProvider>((method, args) => null), Fake<ISiteStatusProvider>((method, args) => null), Fake<IRemedyConsumer>((method, args) => null));
            // The 7 passed here must be the only version seen by the communication factory.
            factory.CreateGatewayLogic(7, "Office", "gw", new ClientAppSource("Office")).Process(1.0);
            Assert.Equal(new[] { 7 }, versions);
        }

        [Fact]
        public void DisposedControlChannelClientNoLongerRaisesPushes()
        {
            var service = new ControlChannelClientRpcService();
            var client = new ControlChannelClient(Fake<IRpcCommunication>((method, args) => null), service, 4);
            var shown = new List<string>();
            // The handler is attached to the client, but the pushes are raised by calling the
            // service directly.
            client.OnDisplayMessage += message => shown.Add(message.Message);
            service.on_display_message("Maintenance tonight", "msg-1");
            client.Dispose();
            // The service is still usable after the client is disposed, so a push raised now must
            // not reach the disposed client's handler.
            service.on_display_message("Pushed to the next client", "msg-2");
            Assert.Equal(new[] { "Maintenance tonight" }, shown);
        }

        [Fact]
        public void SitesAndSiteConfigsCompareByContent()
        {
            // Built anew each time, as deserializing gives new lists.
            Site MakeSite(string spaKey) => new Site("Office", "100.64.1.10", null,
                new List<GatewayEntry> { new GatewayEntry("gw", "127.0.0.1:443", "tls", 1) }, false,
                new List<string> { "10.1.0.0/16" }, new List<string>(), new SpaConfigWithMode { Mode = "TCP", Name = "spa", Key = spaKey });
            // The local functions build new instances on every call, so equal results can only
            // come from comparing contents. The DNS servers and ringfence rules are set to take
            // part in the config comparison.
            SiteConfig MakeConfig(string spaKey) => new SiteConfig(new List<Site> { MakeSite(spaKey) })
            {
                DnsServers = new List<string> { "10.1.0.1" },
                RingfenceRules = new List<RingfenceContract>
                {
                    new RingfenceContract { Name = "dns", Action = "allow", Hosts = new List<string> { "10.1.0.1" }, Ports = new List<string> { "53" } }
                }
            };

            // == on two separately built sites with the same key must be true, and their hash
            // codes must agree as well.
            Assert.True(MakeSite("k1") == MakeSite("k1"));
            Assert.Equal(MakeSite("k1").GetHashCode(), MakeSite("k1").GetHashCode());
            Assert.Equal(MakeConfig("k1"), MakeConfig("k1"));
            Assert.Equal(MakeConfig("k1").GetHashCode(), MakeConfig("k1").GetHashCode());
            // A changed spa configuration is a change.
            Assert.False(MakeSite("k1") == MakeSite("k2"));
            Assert.NotEqual(MakeConfig("k1"), MakeConfig("k2"));
        }

        /// <summary>
        /// One end of an in-memory text pipe; the other end is played by the test.
        /// </summary>
        private class PipeEnd : ITextMessageCommunication, ITextCommunicationFactory
        {
            /// <summary>
            /// Incoming holds what the test plays as the other end, for the driver to read.
            /// Outgoing collects what the driver sends.
            /// </summary>
            public readonly BlockingCollection<string> Incoming = new BlockingCollection<string>();
            public readonly BlockingCollection<string> Outgoing = new BlockingCollection<string>();

            /// <summary>
            /// The factory hands out this same object on every call, so everything the driver
            /// creates shares one pipe.
            /// </summary>
            public ITextMessageCommunication Create() => this;
            public void SendMessage(string message) => Outgoing.Add(message);

            public string ReadMessage()
            {
                try
                {
                    // Take blocks until a message arrives. Once adding is complete and the
                    // collection is empty, it throws InvalidOperationException.
                    return Incoming.Take();
                }
                catch (InvalidOperationException)
                {
                    // The end of the pipe is reported as an IOException, the way a closed
                    // connection is reported.
                    throw new IOException("closed");
                }
            }

            /// <summary>
            /// Only Incoming is completed, which ends any pending or later read. Outgoing stays
            /// open.
            /// </summary>
            public void Dispose() => Incoming.CompleteAdding();
        }

        [Fact]
        public void ControlChannelCarriesMessagesThroughTheTunDriver()
        {
            var pipe = new PipeEnd();
            using (var driver = new TunDriver(new TunDriverCommunication(new TunDriverRpcService(), pipe)))
            {
                driver.Connect();
                // Two channels share one driver and are told apart only by their site id.
                var channel = new TunDriverControlChannel(driver, "site1");
                var other = new TunDriverControlChannel(driver, "site2");

                // Each outgoing control message is wrapped in a control_channel_message request.
                // The site id goes in the params, and the original message is nested as a JSON
                // object rather than a string.
                channel.SendMessage("{\"jsonrpc\":\"2.0\",\"method\":\"login\",\"id\":1}");
                // Waits up to 5000 ms for the driver to write the request into the pipe.
                Assert.True(pipe.Outgoing.TryTake(out var sent, 5000));
                var request = JObject.Parse(sent);
                Assert.Equal("control_channel_message", (string) request["method"]);
                Assert.Equal("site1", (string) request["params"]["siteId"]);
                Assert.Equal("login", (string) request["params"]["message"]["method"]);

                // An on_control_channel_message for site1 must be unwrapped and delivered to
                // site1's channel as the inner JSON-RPC response.
                pipe.Incoming.Add("{\"jsonrpc\":\"2.0\",\"method\":\"on_control_channel_message\",\"params\":" +
                                  "{\"siteId\":\"site1\",\"message\":{\"jsonrpc\":\"2.0\",\"result\":true,\"id\":1}}}");
                Assert.True((bool) JObject.Parse(channel.ReadMessage())["result"]);

                // An error for the site ends its channel only.
                pipe.Incoming.Add("{\"jsonrpc\":\"2.0\",\"method\":\"on_control_channel_error\",\"params\":{\"siteId\":\"site1\"}}");
                // After the error notification for site1, reading its channel throws IOException.
                Assert.Throws<IOException>(() => channel.ReadMessage());
                // The other channel is still open at this point; only disposing it ends its reads
                // with IOException.
                other.Dispose();
                Assert.Throws<IOException>(() => other.ReadMessage());
            }
        }
    }
}
