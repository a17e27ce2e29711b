/*
 * Drives the client's UI connection through onboarding and through each sign-in method the
 * controller offers: credentials, client certificate, SAML with a scripted browser, one-time code,
 * RADIUS, push, security key, and the older task-based UI. Each test starts its own controller
 * from a user list and its own client without a tunnel driver. It then alternates UI calls with
 * waits on the model the client sends; a failed call is read through its RpcException code. The
 * controller log shows what happened on the controller side, such as which client certificate it
 * signed and which second factor it accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Communication.Rpc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sign-in through the UI calls against the stand-in controller. No tunnel driver runs
    /// (--tun-port is a closed port), so signing in shows as the model leaving the login view.
    /// </summary>
    public class SignInTests
    {
        /// <summary>
        /// Fragment placed inside the controller's users array. Each mfa kind leads one user's
        /// sign-in into a different second-factor step.
        /// </summary>
        private const string Users = @"
    { 'username': 'alice', 'password': 'wonderland', 'firstName': 'Alice' },
    { 'username': 'bob', 'password': 'builder', 'mfa': { 'kind': 'secret' } },
    { 'username': 'carol', 'password': 'singer', 'mfa': { 'kind': 'radius', 'message': 'RADIUS: %RADIUS_MESSAGE%', 'challenge': 'Enter the code sent to you', 'answer': '4711' } },
    { 'username': 'dave', 'password': 'diver', 'mfa': { 'kind': 'push', 'delaySeconds': 1 } },
    { 'username': 'erin', 'password': 'eagle', 'mfa': { 'kind': 'fido2' } }";

        /// <summary>
        /// Written with single quotes and turned into JSON by replacing every ' with ", so no value
        /// here or in a users argument may contain an apostrophe. The three providers must appear
        /// in this order in the onboarding list.
        /// </summary>
        private static StandInProcess StartController(string users = Users) => new StandInProcess("Controller", (@"{
  'providers': [
    { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'default': true },
    { 'name': 'sso', 'type': 'saml', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a11' },
    { 'name': 'cert', 'type': 'certificate', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a12' }
  ],
  'users': [ " + users + @" ],
  'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ] } ]
}").Replace('\'', '"'));

        private static object Call(UiConnection ui, string method, params object[] parameters) =>
            ui.Call(method, parameters);

        /// <summary>
        /// Calls a method that must fail and returns its RPC error code; the test fails if the call
        /// succeeds.
        /// </summary>
        private static long Error(UiConnection ui, string method, params object[] parameters) =>
            Assert.Throws<RpcException>(() => Call(ui, method, parameters)).RpcError.Code;

        /// <summary>
        /// Returns null when viewData or login is missing or is not an object, so wait predicates
        /// can call it on any model.
        /// </summary>
        private static JObject Login(JObject model) => model["viewData"]?["login"] as JObject;

        private static JObject Profile(JObject model) => model["viewData"]?["profile"] as JObject;

        private static JObject WaitForLogin(UiConnection ui, string type) => ui.WaitForModel(m => (string)Login(m)?["type"] == type);

        /// <summary>
        /// Counted as signed in as soon as the view is anything other than login.
        /// </summary>
        private static void WaitForSignedIn(UiConnection ui) => ui.WaitForModel(m => (string)m["view"] != "login");

        /// <summary>Display name, controller URL, trusting its CA and picking a provider.</summary>
        private static void Onboard(UiConnection ui, StandInProcess controller, string provider)
        {
            // Onboarding is approved before any setter is called.
            ui.ApproveOnboarding();
            // A display name with angle brackets is rejected with code -10, and a plain name is
            // then accepted.
            Assert.Equal(-10, Error(ui, "setDisplayName", "bad<name>"));
            Assert.Equal(true, Call(ui, "setDisplayName", "Test device"));
            ui.WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["displayNameExists"] == true);
            Assert.Equal(true, Call(ui, "setUrl", controller.Addresses["controller"]));
            var trust = ui.WaitForModel(m => Profile(m)?["certificate"] != null);
            var certificate = Profile(trust)["certificate"];
            // The fingerprint the UI shows is compared with the controller's after colons are
            // removed and the case is lowered; for example, AB:CD becomes abcd.
            Assert.Equal(controller.Addresses["ca-sha256"], ((string)certificate["certificateFingerprint"]).Replace(":", "").ToLowerInvariant());
            Assert.Contains("CN=", (string)certificate["certificateName"]);
            // Trusting the certificate is what makes the provider list appear in the profile,
            // which is awaited next.
            Assert.Equal(true, Call(ui, "verifyCertificate"));
            var providers = ui.WaitForModel(m => Profile(m)?["idp"]?["providers"] is JArray);
            Assert.Equal(new[] { "local", "sso", "cert" }, Profile(providers)["idp"]["providers"].ToObject<string[]>());
            Assert.Equal(true, Call(ui, "setIdentityProvider", provider));
        }

        private static void Logout(UiConnection ui)
        {
            // Sent as a notification, so there is no reply; the effect shows as the credentials
            // step coming back.
            ui.Rpc.NotificationWithObject("logout", new object[0]);
            WaitForLogin(ui, "credentials");
        }

        [Fact]
        public void CredentialsSignInIsRememberedUntilLogout()
        {
            using (var controller = StartController())
            using (var first = ClientProcess.WithoutTunnelDriver())
            {
                // The test looks in this file for the remembered password before and after logout.
                var secureFile = Path.Combine(first.DataFolder, "secure.json");
                using (var ui = first.ConnectEmpower())
                {
                    Onboard(ui, controller, "local");
                    WaitForLogin(ui, "credentials");
                    // A wrong password answers the error and the credentials step stays.
                    var wrong = Assert.Throws<RpcException>(() => Call(ui, "loginCredentials", "alice", "nope", true)).RpcError;
                    Assert.Equal(-10, wrong.Code);
                    Assert.NotEmpty(wrong.Message);
                    // The last argument asks for the credentials to be remembered; the second
                    // start depends on that.
                    Assert.Equal(true, Call(ui, "loginCredentials", "alice", "wonderland", true));
                    WaitForSignedIn(ui);
                    Assert.Contains("signed client certificate CN=alice", controller.Log());
                    // The process must exit within 20 seconds on quit before the second start
                    // reuses the same data folder.
                    ui.Rpc.NotificationWithObject("quit", new object[0]);
                    Assert.True(first.WaitForExit(20000));
                }

                // The next start signs in by itself; logout removes the remembered credentials.
                using (var second = ClientProcess.WithoutTunnelDriver("--data", first.DataFolder))
                using (var ui = second.ConnectEmpower())
                {
                    // No onboarding or login calls here: the second start has to sign in with what
                    // the first start stored.
                    WaitForSignedIn(ui);
                    Assert.Contains("wonderland", File.ReadAllText(secureFile));
                    Logout(ui);
                    Assert.DoesNotContain("wonderland", File.ReadAllText(secureFile));
                    ui.Rpc.NotificationWithObject("quit", new object[0]);
                    Assert.True(second.WaitForExit(20000));
                }
            }
        }

        [Fact]
        public void CertificateSignInSignsWithThePkcs12OfTheDataFolder()
        {
            // A self-signed client certificate. The controller user is tied to its thumbprint, and
            // the PKCS#12 in the data folder is what the client lists and signs with.
            using (var rsa = RSA.Create(2048))
            using (var certificate = new CertificateRequest("CN=alice", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            using (var controller = StartController($"{{ 'username': 'alice', 'certificate': '{certificate.Thumbprint}' }}"))
            using (var client = ClientProcess.WithoutTunnelDriver())
            {
                // Exported without a password into the client's data folder before the UI
                // connects.
                File.WriteAllBytes(Path.Combine(client.DataFolder, "alice.p12"), certificate.Export(X509ContentType.Pkcs12));
                using (var ui = client.ConnectEmpower())
                {
                    Onboard(ui, controller, "cert");
                    var login = Login(WaitForLogin(ui, "certificate"));
                    // The certificate step lists the file by thumbprint, and the same thumbprint
                    // selects it for signing in.
                    Assert.Equal(certificate.Thumbprint, (string)login["certificateLogin"]["certificates"][0]["thumbprint"]);
                    Assert.Equal(true, Call(ui, "loginCertificate", certificate.Thumbprint));
                    WaitForSignedIn(ui);
                    // The controller records the signed certificate with the provider name as OU.
                    Assert.Contains("signed client certificate CN=alice, OU=cert", controller.Log());
                }
            }
        }

        [Fact]
        public void SamlSignInTakesTheResponsePostedByTheBrowser()
        {
            using (var controller = StartController())
            using (var client = ClientProcess.WithoutTunnelDriver())
            using (var ui = client.ConnectEmpower())
            using (var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                Onboard(ui, controller, "sso");
                WaitForLogin(ui, "saml");
                // loginSaml only starts the flow; the sign-in finishes after the browser posts
                // back.
                Assert.Equal(true, Call(ui, "loginSaml"));

                // The program opened the identity provider with the OS handler; the test plays the browser.
                var idp = new Uri(client.OpenedUrls()[0]);
                // The identity provider's sign-in page; its form is filled with alice's username
                // and password.
                var signInPage = browser.GetStringAsync(idp).Result;
                var postBack = SubmitForm(browser, idp, signInPage, new Dictionary<string, string> { ["username"] = "alice", ["password"] = "wonderland" });
                Assert.Contains("SAMLResponse", postBack);
                // The returned page holds the SAML response in a form, which is posted unchanged
                // as a browser would.
                SubmitForm(browser, idp, postBack, new Dictionary<string, string>());
                WaitForSignedIn(ui);
                Assert.Contains("signed client certificate CN=alice, OU=sso", controller.Log());
            }
        }

        /// <summary>Posts the page's form as a browser does: its inputs, some filled in by the user.</summary>
        private static string SubmitForm(HttpClient browser, Uri page, string html, Dictionary<string, string> typed)
        {
            // Uses the first form's action, HTML-decoded and resolved against the page URI so that
            // a relative action works.
            var action = new Uri(page, WebUtility.HtmlDecode(Regex.Match(html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value));
            // Every named input is sent, and a typed value replaces the page's value. An input
            // without a value gets an empty string, and a repeated name makes ToDictionary throw.
            var fields = Regex.Matches(html, "<input[^>]*name=\"([^\"]*)\"(?:[^>]*value=\"([^\"]*)\")?")
                .ToDictionary(m => m.Groups[1].Value, m => typed.GetValueOrDefault(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)));
            // Blocks on the post; any status that is not a success fails the test with the action
            // and the status code.
            var reply = browser.PostAsync(action, new FormUrlEncodedContent(fields)).Result;
            Assert.True(reply.IsSuccessStatusCode, action + " answered " + reply.StatusCode);
            return reply.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void OneTimeCodesOnBoardTheSecondFactor()
        {
            using (var controller = StartController())
            using (var client = ClientProcess.WithoutTunnelDriver())
            using (var ui = client.ConnectEmpower())
            {
                Onboard(ui, controller, "local");
                WaitForLogin(ui, "credentials");

                // A new secret with its barcode; cancelling goes back to the credentials step.
                Call(ui, "loginCredentials", "bob", "builder", false);
                // The code step shows a new secret and its barcode image.
                var mfa = WaitForLogin(ui, "mfa-code")["viewData"]["mfa"];
                var secret = (string)mfa["otpSecret"];
                // The barcode is checked only by its first four bytes, which are the PNG file
                // signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String((string)mfa["otpBarcode"]).Take(4));
                Assert.Equal(true, Call(ui, "cancelLogin"));
                WaitForLogin(ui, "credentials");
                // The code below is computed from the secret read before cancelling, so signing in
                // again must keep that same secret.
                Call(ui, "loginCredentials", "bob", "builder", false);
                WaitForLogin(ui, "mfa-code");
                // A wrong five-digit code is rejected with -10, and the step stays open for the
                // right code.
                Assert.Equal(-10, Error(ui, "loginMfaCode", "12345"));
                Assert.Equal(true, Call(ui, "loginMfaCode", Totp(secret)));
                WaitForSignedIn(ui);
                Logout(ui);

                // A RADIUS challenge shows its text and takes the answer.
                Call(ui, "loginCredentials", "carol", "singer", false);
                // The controller's message has its placeholder replaced by the challenge text.
                Assert.Equal("RADIUS: Enter the code sent to you", (string)WaitForLogin(ui, "mfa-code")["viewData"]["mfa"]["otpMessage"]);
                Assert.Equal(true, Call(ui, "loginMfaCode", "4711"));
                WaitForSignedIn(ui);
                // The log checks for both users come after all sign-ins, because the log keeps
                // growing across them.
                Assert.Contains("second factor (secret) accepted for bob", controller.Log());
                Assert.Contains("second factor (radius) accepted for carol", controller.Log());
            }
        }

        [Fact]
        public void PushAndSecurityKeyOnBoardTheSecondFactor()
        {
            using (var controller = StartController())
            using (var client = ClientProcess.WithoutTunnelDriver())
            using (var ui = client.ConnectEmpower())
            {
                Onboard(ui, controller, "local");
                WaitForLogin(ui, "credentials");

                Call(ui, "loginCredentials", "dave", "diver", false);
                WaitForLogin(ui, "mfa-push");
                // The push step is confirmed with one call that returns true, and the sign-in then
                // completes.
                Assert.Equal(true, Call(ui, "loginMfaPush"));
                WaitForSignedIn(ui);
                Logout(ui);

                Call(ui, "loginCredentials", "erin", "eagle", false);
                WaitForLogin(ui, "mfa-fido2");
                // The security-key step is also confirmed with one call before the model leaves
                // the login view.
                Assert.Equal(true, Call(ui, "loginMfaFido2"));
                WaitForSignedIn(ui);
                Assert.Contains("second factor (push) accepted for dave", controller.Log());
                Assert.Contains("second factor (fido2) accepted for erin", controller.Log());
            }
        }

        [Fact]
        public void LegacyUiSignsInByAnsweringItsTasks()
        {
            using (var controller = StartController())
            using (var client = ClientProcess.WithoutTunnelDriver())
            using (var ui = client.ConnectUi())
            {
                // One answer for each task type the older UI asks for, in the shape that each task
                // result takes.
                var answers = new Dictionary<string, object>
                {
                    ["setDisplayName"] = new { displayName = "Legacy device" },
                    ["controllerUrl"] = new { inputtedControllerUrl = controller.Addresses["controller"] },
                    ["trustCertificate"] = new { trustCertificate = true },
                    ["identityProvider"] = new { selectedProvider = "local" },
                    ["credentials"] = new { username = "alice", password = "wonderland", rememberMe = false }
                };
                // ready starts the task flow; the tasks arrive inside the models that follow.
                ui.Rpc.NotificationWithObject("ready", null);
                var answered = new List<string>();
                ui.WaitForModel(model =>
                {
                    // Picks the first task that has an answer and is not already authenticating.
                    // Task ids already answered are skipped, so each task is answered only once
                    // even though many models show it.
                    var task = model["tasks"]?.FirstOrDefault(t => answers.ContainsKey((string)t["type"]) && !(bool)t["authenticating"]);
                    if (task != null && !answered.Contains((string)task["id"]))
                    {
                        answered.Add((string)task["id"]);
                        ui.Rpc.NotificationWithObject("setTaskResult", new object[] { (string)task["id"], JObject.FromObject(answers[(string)task["type"]]) });
                    }
                    // Waiting ends when the status leaves idle; the controller log then confirms
                    // the signed certificate.
                    return (string)model["status"] != "idle";
                });
                Assert.Contains("signed client certificate CN=alice", controller.Log());
            }
        }

        /// <summary>The current time-based one-time password of a base32 secret.</summary>
        private static string Totp(string base32)
        {
            // Base32 decoding: each character becomes its 5-bit index, so B (index 1) gives 00001.
            // Trailing padding is removed first.
            var bits = string.Concat(base32.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            // The bits are cut into whole bytes and any leftover under 8 is dropped; for example,
            // 16 characters give 80 bits, which make 10 bytes.
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            // The counter is the number of 30-second steps since the Unix epoch, as 8 bytes;
            // reversing puts the most significant byte first on little-endian hosts.
            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            Array.Reverse(counter);
            var hash = HMACSHA1.HashData(key, counter);
            // Dynamic truncation: the low nibble of the last hash byte picks an offset, and the
            // four bytes from there, with the top bit cleared, form a 31-bit number. For example,
            // a last byte of 0x5a gives offset 10.
            var offset = hash[^1] & 0xf;
            var code = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            // Keeps the last six decimal digits, zero-padded; for example, 1234567 gives 234567
            // and 42 gives 000042.
            return (code % 1000000).ToString("D6");
        }
    }
}
