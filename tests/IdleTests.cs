using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class IdleTests
    {
        /// <summary>
        /// Xvfb stands in for the user's desktop session: no input reaches it, so its idle time grows
        /// from its start (-noreset: a desktop keeps its clients, Xvfb would reset when the client's
        /// query connection closes), and past the controller's 1-minute limit the client signs the user out.
        /// </summary>
        [Fact]
        public void IdleDesktopSessionPastTheControllerLimitSignsOut()
        {
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -noreset") { RedirectStandardOutput = true });
            try
            {
                var display = ":" + xvfb.StandardOutput.ReadLine();
                using (var controller = new StandInProcess("Controller", @"{
                    'inactivityTimeoutMinutes': 1,
                    'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10' } ],
                    'users': [ { 'username': 'alice', 'password': 'wonderland' } ],
                    'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ] } ]
                }".Replace('\'', '"')))
                using (var driver = new StandInProcess("TunDriver", "{}"))
                using (var client = new ClientProcess(new Dictionary<string, string> { ["DISPLAY"] = display }, "client",
                           "--tun-port", driver.Addresses["tundriver"].Split(':')[1]))
                using (var ui = client.ConnectEmpower())
                {
                    ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");
                    ui.WaitForModel(m => (string)m["view"] != "login");
                    var signedOut = ui.WaitForModel(m => (string)m["view"] == "login", 90);
                    Assert.Contains("You were signed out after being idle.", signedOut.ToString());
                }
            }
            finally
            {
                xvfb.Kill();
                xvfb.WaitForExit();
            }
        }
    }
}
