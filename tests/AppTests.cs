using Newtonsoft.Json.Linq;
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
            using (var ui = client.ConnectUi())
            {
                ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
                var model = ui.WaitForModel(m => (string)m["view"] == "login");
                Assert.False((bool)model["viewData"]["onboarding"]["displayNameExists"]);
                ui.Models.Add(model);
                ui.ApproveOnboarding();

                Assert.Equal(true, ui.Rpc.Request<object>("setDisplayName", "Test device"));
                ui.WaitForModel(m => (bool)m["viewData"]["onboarding"]["displayNameExists"]);
                var error = Assert.Throws<RpcException>(() => ui.Call("setUrl", "not a url"));
                Assert.Equal(-200, error.RpcError.Code);
                Assert.False(client.HasExited);

                ui.Rpc.NotificationWithObject("quit", new object[0]);
                Assert.True(client.WaitForExit(20000), client.Output.ToString());
            }
        }

        [Fact]
        public void DeviceScriptOutputReachesTheControllerAsAClaim()
        {
            using (var controller = new StandInProcess("Controller", @"{
                'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10' } ],
                'users': [ { 'username': 'alice', 'password': 'wonderland' } ],
                'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ] } ],
                'deviceScripts': [ { 'name': 'hostinfo', 'content': 'echo scripted-$1', 'args': 'ok' } ]
            }".Replace('\'', '"')))
            using (var client = new ClientProcess("client", "--tun-port", ClientProcess.FreePort().ToString()))
            using (var ui = client.ConnectUi())
            {
                ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
                ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");
                ui.WaitForModel(m => (string)m["view"] != "login");
                Assert.Contains("\"hostinfo\":\"scripted-ok\"", controller.Log());
            }
        }

        [Fact]
        public void LegacyUiGetsTheModelThroughSimpleSync()
        {
            using (var client = new ClientProcess("client"))
            using (var ui = client.ConnectUi())
            {
                ui.Rpc.NotificationWithObject("ready", null);
                var model = ui.WaitForModel(m => m["status"] != null);
                var status = ui.Rpc.Request<JObject>("getStatus");
                Assert.Equal((string)model["status"], (string)status["status"]);
            }
        }
    }
}
