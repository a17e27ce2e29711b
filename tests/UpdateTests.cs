using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.AutoUpdate;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Client updates offered by the controller, and the user approval asked once per data folder.
    /// </summary>
    public class UpdateTests
    {
        private const string Config = @"{
  'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'default': true } ],
  'users': [ { 'username': 'alice', 'password': 'wonderland', 'provider': 'local' } ],
  'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ] } ],
  'installer': '#!/bin/sh\necho installed > $(dirname $0)/../installed\n'
}";

        /// <summary>
        /// Yields null when viewData or userActions is missing or no action has that updateState.
        /// </summary>
        private static JObject UpdateAction(JObject model, string state) =>
            (model["viewData"]?["userActions"] as JArray)?.OfType<JObject>().FirstOrDefault(a => (string)a["updateState"] == state);

        [Fact]
        public void OfferedUpdateIsDownloadedAndRunsOnceConfirmed()
        {
            using (var controller = new StandInProcess("Controller", Config.Replace('\'', '"')))
            using (var client = ClientProcess.WithoutTunnelDriver())
            using (var ui = client.ConnectEmpower())
            {
                ui.SignIn(controller.Addresses["controller"], "alice", "wonderland");
                // By the time an "informed" action shows up, the controller's log must already
                // hold the installer's download request.
                var informed = UpdateAction(ui.WaitForModel(m => UpdateAction(m, "informed") != null), "informed");
                Assert.Contains("GET /download/installer.sh", controller.Log());
                // Answering with the action's id confirms the offer, which the model then shows as
                // "confirmed".
                Assert.Equal(true, ui.Call("respondClientUpdate", (string)informed["id"]));
                ui.WaitForModel(m => UpdateAction(m, "confirmed") != null);

                // After the countdown the downloaded installer runs.
                var marker = Path.Combine(client.DataFolder, "installed");
                // Polls every 200 ms for up to 10 seconds; if the marker never appears,
                // ReadAllText throws and fails the test.
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (!File.Exists(marker) && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                Assert.Equal("installed\n", File.ReadAllText(marker));
            }
        }

        [Fact]
        public void MalformedUpdateAddressDoesNotBlockTheNextDownload()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var downloader = new FileDownloader(folder);
                // A bare file name is expected to throw UriFormatException rather than start a
                // download.
                Assert.Throws<UriFormatException>(() => downloader.Download("installer.sh"));
                // The next address is tried, not turned away as a download in progress.
                Assert.Throws<UriFormatException>(() => downloader.Download("installer.sh"));
            }
            finally
            {
                // Recursive, so whatever the downloader left in the folder goes too.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UserApprovalIsAskedOnlyUntilGiven()
        {
            using (var first = ClientProcess.WithoutTunnelDriver())
            {
                using (var ui = first.ConnectEmpower())
                {
                    ui.WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["userApproval"] == false);
                    Assert.Equal(true, ui.Call("verifyUserApproval"));
                    ui.WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["userApproval"] == true);
                    ui.Rpc.NotificationWithObject("quit", new object[0]);
                    Assert.True(first.WaitForExit(20000));
                }

                // Reuses the first client's data folder, where the approval was stored.
                using (var second = ClientProcess.WithoutTunnelDriver("--data", first.DataFolder))
                using (var ui = second.ConnectEmpower())
                {
                    // With approval already given, the second start reaches the login view and
                    // onboarding still reports it as true.
                    var login = ui.WaitForModel(m => (string)m["view"] == "login");
                    Assert.Equal(true, (bool?)login["viewData"]["onboarding"]["userApproval"]);
                }
            }
        }
    }
}
