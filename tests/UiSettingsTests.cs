using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Communication.Rpc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Settings the UI changes (auto start, locale, log level, wipe) and controller URLs the UI
    /// hands over (a MIME file or a link), with a URL config carrying CA fingerprint, provider and
    /// SPA key. No tunnel driver runs (--tun-port is a closed port).
    /// </summary>
    public class UiSettingsTests
    {
        private static StandInProcess StartController() => new StandInProcess("Controller", @"{
  'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10' },
                 { 'name': 'other', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a13' } ],
  'users': [ { 'username': 'alice', 'password': 'wonderland' } ],
  'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ] } ]
}".Replace('\'', '"'));

        private static JObject Stored(ClientProcess client, string file) =>
            File.Exists(Path.Combine(client.DataFolder, file)) ? JObject.Parse(File.ReadAllText(Path.Combine(client.DataFolder, file))) : new JObject();

        /// <summary>Waits until the client's output has the text (its output is read as it comes).</summary>
        private static void WaitForOutput(ClientProcess client, string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!client.Output.ToString().Contains(text))
            {
                Assert.True(DateTime.UtcNow < deadline, $"'{text}' not in the output");
                Thread.Sleep(100);
            }
        }

        /// <summary>The controller's address with a URL config: base64url of its JSON as the path.</summary>
        private static string ConfigUrl(StandInProcess controller) =>
            controller.Addresses["controller"] + "/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(new JObject
            {
                ["caFingerprint"] = controller.Addresses["ca-sha256"].ToUpperInvariant(),
                ["identityProviderName"] = "other",
                ["spa"] = new JObject { ["name"] = "lab-spa", ["key"] = "c2VjcmV0LWtleQ" }
            }.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void SettingsFromTheUiAreStoredShownAndWiped()
        {
            using (var controller = StartController())
            using (var first = ClientProcess.WithoutTunnelDriver())
            {
                using (var ui = first.ConnectEmpower())
                {
                    ui.ApproveOnboarding();
                    Assert.Equal(true, ui.Call("setAutoStart", true));
                    ui.WaitForModel(m => (bool)m["appSettings"]["autoStart"]);
                    Assert.Equal("true", (string)Stored(first, "settings.json")["autoStart"]);
                    // A failing step answers in the locale's language where the bundle has it, else in English.
                    Assert.Equal(true, ui.Call("setLocale", "de-AT"));
                    WaitForOutput(first, "Setting locale to de-AT.");
                    Assert.Equal("Der Gerätename darf keine Sonderzeichen enthalten.", Assert.Throws<RpcException>(() => ui.Call("setDisplayName", "bad<name>")).RpcError.Message);
                    Assert.Equal(true, ui.Call("setLocale", "fr-FR"));
                    WaitForOutput(first, "Setting locale to fr-FR.");
                    Assert.Equal("The display name may not contain special characters.", Assert.Throws<RpcException>(() => ui.Call("setDisplayName", "bad<name>")).RpcError.Message);
                    // A display name and a trusted CA fill settings and secure storage.
                    Assert.Equal(true, ui.Call("setDisplayName", "Test device"));
                    ui.WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["displayNameExists"] == true);
                    Assert.Equal(true, ui.Call("setUrl", controller.Addresses["controller"]));
                    ui.WaitForModel(m => m["viewData"]?["profile"]?["certificate"] != null);
                    Assert.Equal(true, ui.Call("verifyCertificate"));
                    ui.WaitForModel(m => m["viewData"]?["profile"]?["idp"] != null);
                    ui.Rpc.NotificationWithObject("quit", new object[0]);
                    Assert.True(first.WaitForExit(20000));
                }
                var deviceId = (string)Stored(first, "settings.json")["deviceId"];
                Assert.NotNull(deviceId);
                Assert.Contains("ca:127.0.0.1", Stored(first, "secure.json").Properties().Select(p => p.Name));

                // The Legacy UI of the next start shows the stored auto start, sets the log level and wipes.
                using (var second = ClientProcess.WithoutTunnelDriver("--data", first.DataFolder))
                using (var ui = second.ConnectUi())
                {
                    ui.Rpc.NotificationWithObject("ready", null);
                    var model = ui.WaitForModel(m => m["tasks"]?.Any(t => (string)t["type"] == "identityProvider") == true);
                    Assert.True((bool)model["settings"]["autoStart"]);
                    ui.Rpc.Request<object>("setLogLevel", "info");
                    ui.Rpc.Request<object>("setAutoStart", false);
                    ui.Rpc.Request<object>("setLogLevel", "debug");
                    ui.Rpc.Request<object>("wipeData");
                    WaitForOutput(second, "received wipeData");
                    Assert.DoesNotContain("] autostart", second.Output.ToString());
                    // Settings keep only the device id; the secure storage is gone.
                    var settings = Stored(first, "settings.json");
                    Assert.Equal(deviceId, (string)Assert.Single(settings.Properties()).Value);
                    Assert.False(File.Exists(Path.Combine(first.DataFolder, "secure.json")));
                }
            }
        }

        [Fact]
        public void ProvidedUrlsRunTheSignInStepsWithTheirConfig()
        {
            using (var controller = StartController())
            {
                var configUrl = ConfigUrl(controller);
                using (var client = ClientProcess.WithoutTunnelDriver())
                using (var ui = client.ConnectEmpower())
                {
                    ui.ApproveOnboarding();
                    // The config's fingerprint trusts the CA and its provider skips the provider step.
                    Assert.Equal(66L, ui.Call("setMimeUrl", configUrl, "Mime device"));
                    var model = ui.WaitForModel(m => (string)m["viewData"]?["login"]?["type"] == "credentials");
                    Assert.Equal("other", (string)model["viewData"]["profile"]["idp"]["selectedProvider"]);
                    Assert.Equal("Mime device", (string)Stored(client, "settings.json")["displayName"]);
                    Assert.Equal(controller.Addresses["controller"] + "/", (string)Stored(client, "settings.json")["controllerUrl"]);
                    Assert.Contains("lab-spa", Encoding.UTF8.GetString(Convert.FromBase64String((string)Stored(client, "secure.json")["spa"])));
                    // A plain address runs the same steps; the provider chosen before is kept.
                    Assert.Equal(true, ui.Call("setProvidedUrl", controller.Addresses["controller"]));
                    ui.WaitForModel(m => (string)m["viewData"]?["login"]?["type"] == "credentials");
                }

                // Legacy: a URL during sign-in restarts at the controller step with it; one while
                // signed in waits for the next sign-in (after logout).
                using (var client = ClientProcess.WithoutTunnelDriver())
                using (var ui = client.ConnectUi())
                {
                    ui.Rpc.NotificationWithObject("ready", null);
                    JToken Task(string type, string url = null) => ui.WaitForModel(m => m["tasks"]?.Any(t => (string)t["type"] == type
                        && (url == null || (string)t["inputtedControllerUrl"] == url)) == true)["tasks"].First(t => (string)t["type"] == type);
                    void Answer(JToken task, object result) =>
                        ui.Rpc.NotificationWithObject("setTaskResult", new object[] { (string)task["id"], JObject.FromObject(result) });
                    Answer(Task("setDisplayName"), new { displayName = "Legacy device" });
                    Task("controllerUrl");
                    ui.Rpc.Request<object>("setEncodedMimeUrl", configUrl);
                    Answer(Task("controllerUrl", configUrl), new { inputtedControllerUrl = configUrl });
                    Answer(Task("credentials"), new { username = "alice", password = "wonderland" });
                    ui.WaitForModel(m => (string)m["status"] != "idle");
                    ui.Rpc.Request<object>("setEncodedMimeUrl", controller.Addresses["controller"]);
                    ui.Rpc.NotificationWithObject("logout", "");
                    Task("controllerUrl", controller.Addresses["controller"]);
                }
            }
        }
    }
}
