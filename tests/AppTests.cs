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
