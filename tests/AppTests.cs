using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc;
using Xunit;

namespace Tests
{
    public class AppTests
    {
        [Fact]
        public void EmpowerUiGetsTheLoginStepAndQuitEndsTheProgram()
        {
            using (var client = new ClientProcess("client"))
            using (var ui = client.ConnectEmpower())
            {
                // WaitForModel takes models out of the queue, so this login model is gone once it
                // is found.
                var model = ui.WaitForModel(m => (string)m["view"] == "login");
                Assert.False((bool)model["viewData"]["onboarding"]["displayNameExists"]);
                // The model goes back into the queue because ApproveOnboarding waits for a login
                // view again before it asks for approval.
                ui.Models.Add(model);
                ui.ApproveOnboarding();

                Assert.Equal(true, ui.Rpc.Request<object>("setDisplayName", "Test device"));
                ui.WaitForModel(m => (bool)m["viewData"]["onboarding"]["displayNameExists"]);
                // A malformed controller URL must come back as RPC error -200, and the program
                // must stay up afterwards.
                var error = Assert.Throws<RpcException>(() => ui.Call("setUrl", "not a url"));
                Assert.Equal(-200, error.RpcError.Code);
                Assert.False(client.HasExited);

                ui.Rpc.NotificationWithObject("quit", new object[0]);
                // The notification gets no answer, so the only proof is the exit. The client's
                // output becomes the failure message.
                Assert.True(client.WaitForExit(20000), client.Output.ToString());
            }
        }

        [Fact]
        public void DeviceClaimsReachControllerAndGatewayAndAChangedResultIsSentAgain()
        {
            // Its own data folder, so that settings.json is there at the start: claims are rebuilt every second.
            var data = Path.Combine(Path.GetTempPath(), "client-test-" + Guid.NewGuid());
            Directory.CreateDirectory(data);
            // The interval is written as a string. The test relies on one-second rebuilds so that
            // the file changes below show up within the 15-second wait.
            File.WriteAllText(Path.Combine(data, "settings.json"), "{ \"deviceClaimsUpdateInterval\": \"1\" }");
            var state = Path.Combine(data, "state");
            var marker = Path.Combine(data, "marker");
            // The marker file is deliberately not created yet, so the first claims report "marker"
            // as false. The state text "first" feeds the script's $1 argument.
            File.WriteAllText(state, "first");
            try
            {
                using (var controller = new StandInProcess("Controller", @"{
                    'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10' } ],
                    'users': [ { 'username': 'alice', 'password': 'wonderland' } ],
                    'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ],
                                 'routes': [ '10.1.0.0/16' ], 'allocatedIp': { 'v4': '100.64.1.10' } } ],
                    'onDemandClaims': [ { 'claimName': 'marker', 'command': 'fileExists', 'parameters': { 'path': 'MARKER' } },
                                        { 'claimName': 'runtime', 'command': 'processRunning', 'parameters': { 'name': 'dotnet' } } ],
                    'deviceScripts': [ { 'name': 'hostinfo', 'content': 'echo scripted-$(cat $1)', 'args': 'STATE' } ]
                }".Replace("MARKER", marker).Replace("STATE", state).Replace('\'', '"')))
                using (var driver = new StandInProcess("TunDriver", "{ \"port\": 0 }"))
                using (var client = new ClientProcess("client", "--tun-port", driver.Addresses["tundriver"].Split(':')[1], "--data", data))
                using (var ui = client.ConnectUi())
                {
                    // Waits for a line of the stand-in's log that holds all the texts.
                    bool Printed(params string[] texts)
                    {
                        var deadline = DateTime.UtcNow.AddSeconds(15);
                        // Each poll reads the whole log again. A match needs every text on the
                        // same line, so fields from different claim reports cannot combine into a
                        // false match.
                        while (!controller.Log().Split('\n').Any(line => texts.All(line.Contains)))
                        {
                            if (DateTime.UtcNow > deadline)
                            {
                                return false;
                            }
                            Thread.Sleep(100);
                        }
                        return true;
                    }

                    ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
                    // Sign-in goes through every onboarding step, and that is what makes the
                    // client fetch and report the on-demand claims.
                    ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");
                    Assert.True(Printed("controller device claims of alice", "\"marker\":false", "\"runtime\":true", "\"hostinfo\":\"scripted-first\""), controller.Log());

                    // Changed results reach the gateway with a scheduled update.
                    Assert.True(Printed("gateway Office/gw login accepted"), controller.Log());
                    File.WriteAllText(state, "second");
                    // Creating the marker as an empty file is enough for fileExists. Together with
                    // the new state text, both claims change within one rebuild.
                    File.WriteAllText(marker, "");
                    Assert.True(Printed("device claims changed", "\"marker\":true", "\"hostinfo\":\"scripted-second\""), controller.Log());
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        /// <summary>
        /// A UI connection in memory: the test adds what the UI sends, and completing it closes the connection.
        /// </summary>
        private class UiPipe : ITextMessageCommunication
        {
            public readonly BlockingCollection<string> Incoming = new BlockingCollection<string>();
            public void SendMessage(string message) { }
            /// <summary>
            /// A timeout of -1 blocks until a message arrives. Once adding is complete and the
            /// queue is empty, TryTake returns false, which is read as a closed connection.
            /// </summary>
            public string ReadMessage() => Incoming.TryTake(out var message, -1) ? message : null;
            public void Dispose() => Incoming.CompleteAdding();
        }

        [Fact]
        public void AUiThatLeavesBeforeReadyLetsTheNextBecomeMain()
        {
            var handler = new LiveAppHandler(new ActionCenter(ClientType.Full), false);
            var left = new UiPipe();
            // The pipe is closed before it carries any message, so the first read already reports
            // the connection as ended.
            left.Incoming.CompleteAdding();
            var creation = Task.Run(() => handler.CreateLiveApp(left));
            Assert.True(creation.Wait(5000));
            // A UI that never sent ready yields no live app. The null must come back within five
            // seconds rather than hang the handler.
            Assert.Null(creation.Result);

            var ui = new UiPipe();
            ui.Incoming.Add("{\"jsonrpc\":\"2.0\",\"method\":\"ready\",\"params\":[\"legacy\",null]}");
            // The ready message is sent before the handler reads it, so the second UI becomes the
            // main connection even though the first one came earlier.
            Assert.True(((ILiveApp)handler.CreateLiveApp(ui)).IsMainConnection);
            handler.Dispose();
            ui.Dispose();
        }

        [Fact]
        public void LegacyUiGetsTheModelThroughSimpleSync()
        {
            using (var client = new ClientProcess("client"))
            using (var ui = client.ConnectUi())
            {
                // A null ready means a Legacy UI, so the model arrives through simplesync_save
                // instead of setModel.
                ui.Rpc.NotificationWithObject("ready", null);
                var model = ui.WaitForModel(m => m["status"] != null);
                var status = ui.Rpc.Request<JObject>("getStatus");
                // The pushed model and the answer to the explicit getStatus call must agree on the
                // status.
                Assert.Equal((string)model["status"], (string)status["status"]);
                // Before sign-in there are no site connections to reinitialize.
                Assert.Null(ui.Rpc.Request<object>("reinitializeConnections"));
            }
        }
    }
}
