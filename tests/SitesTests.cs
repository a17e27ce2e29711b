using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Service.Interfaces;
using Xunit;

namespace Tests
{
    public class SitesTests
    {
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
                sites.Statuses[site] = new SiteStatus { GatewayName = gateway, Status = status };
            }

            return sites;
        }

        [Fact]
        public void SitesLogicFollowsTheSiteStatuses()
        {
            var factory = new FakeGatewayLogicFactory();
            var logic = new SitesLogic(factory, 5);

            logic.SynchronizeSites(Statuses(("a", "gw1", "up"), ("b", null, "disconnected")), 1.0);
            var first = Assert.Single(factory.Created);
            Assert.Equal(1, first.Processed);
            var sites = logic.GetSites(true);
            Assert.Equal(new[] { "a:True:gw1", "b:False:" },
                sites.ConvertAll(s => $"{s.Name}:{s.Connected}:{s.ConnectedGateway}"));
            Assert.False(logic.GetSites(false)[0].Connected);

            // The tunnel moved to another gateway: the old logic goes, a new one comes.
            logic.SynchronizeSites(Statuses(("a", "gw2", "connected"), ("b", null, "disconnected")), 2.0);
            Assert.True(first.Disposed);
            Assert.Equal("gw2", factory.Created[1].GatewayName);

            // Down for less than the logout timeout keeps the logic; longer drops it.
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 3.0);
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 6.0);
            Assert.False(factory.Created[1].Disposed);
            logic.SynchronizeSites(Statuses(("a", null, "disconnected")), 9.0);
            Assert.True(factory.Created[1].Disposed);
            Assert.Equal(2, factory.Created.Count);
        }

        /// <summary>
        /// One end of an in-memory text pipe; the other end is played by the test.
        /// </summary>
        private class PipeEnd : ITextMessageCommunication, ITextCommunicationFactory
        {
            public readonly BlockingCollection<string> Incoming = new BlockingCollection<string>();
            public readonly BlockingCollection<string> Outgoing = new BlockingCollection<string>();

            public ITextMessageCommunication Create() => this;
            public void SendMessage(string message) => Outgoing.Add(message);

            public string ReadMessage()
            {
                try
                {
                    return Incoming.Take();
                }
                catch (InvalidOperationException)
                {
                    throw new IOException("closed");
                }
            }

            public void Dispose() => Incoming.CompleteAdding();
        }

        [Fact]
        public void ControlChannelCarriesMessagesThroughTheTunDriver()
        {
            var pipe = new PipeEnd();
            using (var driver = new TunDriver(new TunDriverCommunication(new TunDriverRpcService(), pipe)))
            {
                driver.Connect();
                var channel = new TunDriverControlChannel(driver, "site1");
                var other = new TunDriverControlChannel(driver, "site2");

                channel.SendMessage("{\"jsonrpc\":\"2.0\",\"method\":\"login\",\"id\":1}");
                Assert.True(pipe.Outgoing.TryTake(out var sent, 5000));
                var request = JObject.Parse(sent);
                Assert.Equal("control_channel_message", (string) request["method"]);
                Assert.Equal("site1", (string) request["params"]["siteId"]);
                Assert.Equal("login", (string) request["params"]["message"]["method"]);

                pipe.Incoming.Add("{\"jsonrpc\":\"2.0\",\"method\":\"on_control_channel_message\",\"params\":" +
                                  "{\"siteId\":\"site1\",\"message\":{\"jsonrpc\":\"2.0\",\"result\":true,\"id\":1}}}");
                Assert.True((bool) JObject.Parse(channel.ReadMessage())["result"]);

                // An error for the site ends its channel only.
                pipe.Incoming.Add("{\"jsonrpc\":\"2.0\",\"method\":\"on_control_channel_error\",\"params\":{\"siteId\":\"site1\"}}");
                Assert.Throws<IOException>(() => channel.ReadMessage());
                other.Dispose();
                Assert.Throws<IOException>(() => other.ReadMessage());
            }
        }
    }
}
