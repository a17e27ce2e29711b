/*
 * Runs end-to-end checks of what gateways push over the control channel and how the UI answers it.
 * Session starts the controller process with Config, whose NOTIFICATIONS, USER and EXPIRES tokens
 * it fills in, along with the tunnel driver, the client and a UI connection, and then signs in
 * through the current or the legacy UI. Tests wait on models with Model and Action, answer prompts
 * through Respond and Failure, and confirm the effects with Logged, which counts lines in the
 * controller's log. Totp computes the current code for Secret, so MFA prompts can be answered with
 * a valid and an invalid code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Shared.Communication.Rpc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the gateways push over the control channel, answered through the UI: the stand-in
    /// controller, the stand-in tunnel driver and the program, signed in and connected.
    /// </summary>
    public class PushTests
    {
        /// <summary>
        /// Used both in the user's MFA settings in Config and by Totp, so both sides agree on the
        /// code.
        /// </summary>
        private const string Secret = "JBFHX9CSUMMI2IFV";

        /// <summary>
        /// USER is replaced by extra user fields and must end with a comma, because passwordWarning
        /// follows it. NOTIFICATIONS must be a JSON array of pushed methods, and EXPIRES becomes an
        /// ISO timestamp.
        /// </summary>
        private const string Config = @"{
  'messageOfTheDay': 'MOTD',
  'providers': [ { 'name': 'local', 'type': 'localdatabase', 'id': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'default': true } ],
  'users': [ { 'username': 'alice', 'password': 'wonderland', 'provider': 'local', USER
               'passwordWarning': { 'message': 'Your password expires soon', 'expires': 'EXPIRES' } } ],
  'sites': [ { 'name': 'Office', 'id': '0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01', 'gateways': [ { 'name': 'gw' } ],
               'routes': [ '10.1.0.0/16' ], 'allocatedIp': { 'v4': '100.64.1.10' }, 'notifications': NOTIFICATIONS } ]
}";

        /// <summary>Controller, tunnel driver and client; the UI signed in and connected.</summary>
        private sealed class Session : IDisposable
        {
            public readonly StandInProcess Controller;
            public readonly StandInProcess Driver;
            public readonly ClientProcess Client;
            public readonly UiConnection Ui;

            /// <param name="user">more fields of the user</param>
            public Session(string notifications, string user = "", bool legacy = false)
            {
                // The MFA step in SignIn runs only when the extra user fields mention mfa.
                _mfa = user.Contains("mfa");
                // The expiry is set 3.5 days ahead; the notice test expects this to appear as
                // expirationDays "4".
                Controller = new StandInProcess("Controller", Config.Replace("NOTIFICATIONS", notifications).Replace("USER", user).Replace("EXPIRES", DateTime.UtcNow.AddDays(3.5).ToString("o")).Replace('\'', '"'));
                Driver = new StandInProcess("TunDriver", "{}");
                Client = new ClientProcess("client", "--tun-port", Driver.Addresses["tundriver"].Split(':')[1]);
                Ui = Client.ConnectUi();
                // If sign-in throws, no using statement ever receives this object, so the
                // processes already started are disposed here before the exception is rethrown.
                try
                {
                    if (legacy)
                    {
                        SignInLegacy();
                    }
                    else
                    {
                        SignIn();
                    }
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            private void SignIn()
            {
                // Tells the client that the UI is ready and asks for auto-login before the
                // credentials are given.
                Ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
                Ui.SignIn(Controller.Addresses["controller"], "alice", "wonderland", true);
                if (_mfa)
                {
                    // With MFA registered, sign-in stops at an mfa-code login view until the
                    // current TOTP code is sent.
                    Ui.WaitForModel(m => m["viewData"]?["login"]?["type"]?.ToString() == "mfa-code");
                    Assert.Equal(true, Ui.Rpc.Request<object>("loginMfaCode", Totp(Secret)));
                }
                // Kept in _last so the first Model call can check it without waiting for another
                // model.
                _last = Ui.WaitForModel(m => (string)m["view"] == "connected");
            }

            /// <summary>The Legacy UI signs in by answering its tasks.</summary>
            private void SignInLegacy()
            {
                // The legacy UI sends ready with no parameters and is then driven entirely by the
                // tasks that appear in each model.
                Ui.Rpc.NotificationWithObject("ready", null);
                var answers = new Dictionary<string, object>
                {
                    ["setDisplayName"] = new { displayName = "Test device" },
                    ["controllerUrl"] = new { inputtedControllerUrl = Controller.Addresses["controller"] },
                    ["trustCertificate"] = new { trustCertificate = true },
                    ["identityProvider"] = new { selectedProvider = "local" },
                    ["credentials"] = new { username = "alice", password = "wonderland" }
                };
                // The same task shows up in many consecutive models; HashSet.Add returns false for
                // an id already answered, so each task gets one answer.
                var answered = new HashSet<string>();
                // The predicate answers tasks as a side effect of being run on each model, and
                // stops once the status reads connected, waiting up to 30.
                _last = Ui.WaitForModel(m =>
                {
                    foreach (var task in m["tasks"].Where(t => answers.ContainsKey((string)t["type"]) && answered.Add((string)t["id"])))
                    {
                        SetTaskResult(task, JObject.FromObject(answers[(string)task["type"]]));
                    }
                    return (string)m["status"] == "connected";
                }, 30);
            }

            public void SetTaskResult(JToken task, JObject result) =>
                Ui.Rpc.NotificationWithObject("setTaskResult", new { id = (string)task["id"], result });

            private readonly bool _mfa;
            private JObject _last;

            /// <summary>The last model seen if it passes the check, else the next one that does.</summary>
            public JObject Model(Func<JObject, bool> check)
            {
                // A model already received is checked first, so a state that has arrived is not
                // waited for again. Every new model is stored in _last before being checked, so
                // _last ends as the one that passed.
                if (_last == null || !check(_last))
                {
                    Ui.WaitForModel(m => check(_last = m));
                }
                return _last;
            }

            /// <summary>A user action of this type that passes the check; no check = waits until none is left.</summary>
            public JObject Action(string type, Func<JObject, bool> check = null)
            {
                JObject found = null;
                // found is the first action of the given type in the current model. With a check,
                // the wait ends when such an action exists and passes the check; without one, it
                // ends when no action of that type is left, and found is then null.
                Model(m => m["viewData"]?["userActions"] is JArray actions
                    && ((found = actions.OfType<JObject>().FirstOrDefault(a => (string)a["type"] == type)) == null ? check == null : check != null && check(found)));
                return found;
            }

            /// <summary>Waits until the stand-in controller's log has this text this many times.</summary>
            public void Logged(string text, int count = 1)
            {
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // Splitting on the text gives one more part than it has occurrences; for example,
                // "x a x".Split("x") gives three parts, which is two occurrences. The loop polls
                // every 200 ms for up to 20 seconds.
                while (Controller.Log().Split(text).Length - 1 < count)
                {
                    Assert.True(DateTime.UtcNow < deadline, $"'{text}' not logged {count} times");
                    System.Threading.Thread.Sleep(200);
                }
            }

            public object Respond(string method, params object[] parameters) => Ui.Rpc.Request<object>(method, parameters);

            /// <summary>
            /// Returns the error message so a test can wait for the same text to appear on the
            /// action.
            /// </summary>
            public string Failure(string method, params object[] parameters) =>
                Assert.Throws<RpcException>(() => Ui.Rpc.Request<object>(method, parameters)).RpcError.Message;

            public void Dispose()
            {
                // Disposes in the reverse of the order of creation: the UI, then the client, then
                // the driver, then the controller.
                Ui.Dispose();
                Client.Dispose();
                Driver.Dispose();
                Controller.Dispose();
            }
        }

        /// <summary>
        /// Computes the current time-based one-time code from a base32 secret with HMAC-SHA1,
        /// 30-second steps and six digits.
        /// </summary>
        private static string Totp(string base32)
        {
            // Each base32 character becomes the 5-bit binary form of its index in the alphabet.
            var bits = string.Concat(base32.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            // The bits are cut into whole bytes and any leftover bits are dropped; a 16-character
            // secret gives 80 bits, which is 10 bytes.
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            // BitConverter gives bytes in machine order, which is little-endian on common
            // hardware; reversing gives the 8-byte big-endian counter.
            Array.Reverse(counter);
            var h = HMACSHA1.HashData(key, counter);
            // The 20-byte SHA-1 digest's last byte supplies an offset of 0 to 15 in its low four
            // bits.
            var o = h[19] & 15;
            // Four bytes from the offset, with the top bit cleared, form a 31-bit number; its
            // remainder modulo 1000000, padded with zeros, is the six-digit code.
            return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1000000).ToString("D6");
        }

        [Fact]
        public void MessageAndOtpPromptsAreAnswered()
        {
            using (var s = new Session(@"[
  { 'method': 'on_display_message', 'params': { 'message': 'Maintenance tonight', 'actionIdentifier': 'msg-1' } },
  { 'method': 'on_otp_authentication', 'params': { 'message': 'Second factor please', 'claimSuffix': '_wiki',
      'providerId': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'actionIdentifier': 'otp-1', 'displayName': 'Wiki' } } ]",
                "'mfa': { 'kind': 'secret', 'secret': '" + Secret + "', 'registered': true },"))
            {
                // Answering the message returns true, and the action then disappears from the
                // model.
                var message = s.Action("display_message", a => (string)a["message"] == "Maintenance tonight");
                Assert.Equal(true, s.Respond("respondMessage", (string)message["id"]));
                s.Action("display_message");

                var otp = s.Action("mfa-code", a => (string)a["message"] == "Second factor please");
                Assert.Equal("Wiki", (string)otp["source"]);
                // "000000" is sent as a wrong code; the RPC fails, and the same error text then
                // shows on the action.
                var error = s.Failure("respondMfaCode", (string)otp["id"], "000000");
                s.Action("mfa-code", a => (string)a["error"] == error);
                Assert.Equal(true, s.Respond("respondMfaCode", (string)otp["id"], Totp(Secret)));
                s.Action("mfa-code", a => (bool)a["success"]);
                s.Action("mfa-code");
                // The correct code adds a claim named otp plus the prompt's claimSuffix.
                s.Logged("new claim otp_wiki");
            }
        }

        [Fact]
        public void ReasonPasswordAndNoticesAreAnswered()
        {
            using (var s = new Session(@"[
  { 'method': 'on_reason', 'params': { 'message': 'Why?', 'claimSuffix': '_ssh', 'actionIdentifier': 'why-1', 'displayName': 'SSH' } },
  { 'method': 'on_password_authentication', 'params': { 'message': 'Password again', 'claimSuffix': '_db',
      'providerId': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'actionIdentifier': 'pw-1', 'displayName': 'DB' } } ]"))
            {
                // Both notices are acknowledged through respondMotd. Only the password notice
                // carries expirationDays; for the message of the day it is null.
                foreach (var (type, text) in new[] { ("messageOfTheDay", "MOTD"), ("passwordExpiration", "Your password expires soon") })
                {
                    var notice = s.Action(type, a => (string)a["message"] == text);
                    Assert.Equal(type == "passwordExpiration" ? "4" : null, (string)notice["expirationDays"]);
                    Assert.Equal(true, s.Respond("respondMotd", (string)notice["id"]));
                    s.Action(type);
                }

                var reason = s.Action("reason", a => (string)a["message"] == "Why?" && (string)a["source"] == "SSH");
                // An empty reason is not accepted: the action stays, neither processing nor
                // successful.
                s.Respond("respondReason", (string)reason["id"], "");
                s.Action("reason", a => !(bool)a["processing"] && !(bool)a["success"]);
                Assert.Equal(true, s.Respond("respondReason", (string)reason["id"], "Deploy fix"));
                s.Action("reason");
                s.Logged("reason given: {\"_ssh\":\"Deploy fix\"}");

                var password = s.Action("enterPasswordCredentials", a => (string)a["message"] == "Password again");
                // "nope" is a wrong password, so the prompt stays open with the error from the
                // failed call.
                var error = s.Failure("respondEnterPassword", (string)password["id"], "nope");
                s.Action("enterPasswordCredentials", a => (string)a["error"] == error);
                Assert.Equal(true, s.Respond("respondEnterPassword", (string)password["id"], "wonderland"));
                s.Action("enterPasswordCredentials", a => (bool)a["success"]);
                s.Action("enterPasswordCredentials");
                s.Logged("new claim password_db");
            }
        }

        [Fact]
        public void TokensAreRenewedAndTheSessionSignedInAgain()
        {
            // The password changed elsewhere after sign-in: renewing the claims token asks for it.
            using (var s = new Session(@"[
  { 'method': 'on_token_renewal_notification', 'params': { 'id': '$claimsTokenId', 'timeLeft': 30 } },
  { 'method': 'on_token_revocation', 'params': { 'id': '$entitlementTokenId', 'reason': 'revoked', 'timeLeft': 0 }, 'delaySeconds': 4 },
  { 'method': 'on_session_removed', 'params': { 'reason': 'removed' }, 'delaySeconds': 2 } ]", "'nextPassword': 'looking-glass',"))
            {
                var renew = s.Action("renewCredentials", a => true);
                // The user's next password is looking-glass, so renewing with "nope" fails and the
                // prompt stays open.
                var error = s.Failure("respondRenewCredentials", (string)renew["id"], "nope");
                s.Action("renewCredentials", a => (string)a["error"] == error);
                Assert.Equal(true, s.Respond("respondRenewCredentials", (string)renew["id"], "looking-glass"));
                s.Action("renewCredentials");
                // Counts are totals over the whole log, and each wait starts only after the
                // previous one is met, so this sequence follows the renewal, the later revocation
                // and the session removal as they accumulate.
                s.Logged("update-tokens accepted", 1);
                s.Logged("controller issued entitlement token", 3);
                s.Logged("update-tokens accepted", 2);
                s.Logged("controller issued claims token", 3);
                s.Logged("update-tokens accepted", 3);
            }
        }

        [Fact]
        public void AppsAreListedAndOpenAfterTheirRemedies()
        {
            using (var s = new Session(@"[ { 'method': 'on_app_update', 'params': { 'apps': {
  'wiki': { 'displayName': 'Wiki', 'status': 'Remedy', 'appData': { 'url': 'https://wiki.office.example/', 'colorCode': 3 }, 'remedies': [
    { 'method': 'Reason', 'active': true, 'params': { 'message': 'Why the wiki?', 'claimSuffix': '_wiki', 'actionIdentifier': 'app-why' } },
    { 'method': 'PasswordAuthentication', 'active': true, 'params': { 'message': 'Password for the wiki',
        'providerId': '6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10', 'claimSuffix': '_wiki', 'actionIdentifier': 'app-pw' } } ] },
  'vault': { 'displayName': 'Vault', 'status': 'Blocked', 'appData': { 'url': 'https://vault.office.example/', 'colorCode': 5 } } } } } ]"))
            {
                JArray apps = null;
                // Waits for a model with exactly two app shortcuts and keeps that list.
                s.Model(m => (apps = m["viewData"]?["appShortcuts"] as JArray)?.Count == 2);
                // The wiki has a remedy and is available; the vault is blocked and is not. Each
                // app's id, name, color code and availability are compared as sorted strings.
                Assert.Equal(new[] { "vault:Vault:5:False", "wiki:Wiki:3:True" },
                    apps.Select(a => $"{a["id"]}:{a["name"]}:{a["colorCode"]}:{a["isAvailable"]}").OrderBy(a => a));

                // Cancelled after its first prompt: answering it opens nothing.
                Assert.Equal(true, s.Respond("appTriggered", "wiki"));
                var reason = s.Action("reason", a => (string)a["message"] == "Why the wiki?" && (string)a["source"] == "Wiki");
                Assert.Equal(true, s.Respond("appCanceled", "wiki"));
                // The reason is still accepted after the cancel, and the wiki's other remedy never
                // follows.
                Assert.Equal(true, s.Respond("respondReason", (string)reason["id"], "Docs"));
                s.Action("reason");

                Assert.Equal(true, s.Respond("appTriggered", "wiki"));
                // The second trigger starts the remedies again from the reason prompt.
                reason = s.Action("reason", a => true);
                Assert.Equal(true, s.Respond("respondReason", (string)reason["id"], "Docs"));
                var password = s.Action("enterPasswordCredentials", a => (string)a["message"] == "Password for the wiki");
                Assert.Equal(true, s.Respond("respondEnterPassword", (string)password["id"], "wonderland"));
                s.Action("enterPasswordCredentials");
                // Exactly one URL was opened, so the cancelled round opened nothing and the
                // completed one opened the wiki.
                Assert.Equal(new[] { "https://wiki.office.example/" }, s.Client.OpenedUrls());
            }
        }

        [Fact]
        public void LegacyUiAnswersTheRemediesAsTasks()
        {
            using (var s = new Session(@"[
  { 'method': 'on_display_message', 'params': { 'message': 'Maintenance tonight', 'actionIdentifier': 'msg-1' } },
  { 'method': 'on_reason', 'params': { 'message': 'Why?', 'claimSuffix': '_ssh', 'actionIdentifier': 'why-1', 'displayName': 'SSH' } } ]", legacy: true))
            {
                // Finds the first task of a type in a model, or null when there is none.
                JToken Task(JObject model, string type) => model["tasks"].FirstOrDefault(t => (string)t["type"] == type);
                var message = Task(s.Model(m => (string)Task(m, "display_message")?["message"] == "Maintenance tonight"), "display_message");
                var reason = Task(s.Model(m => (string)Task(m, "reason")?["message"] == "Why?"), "reason");
                // The reason pushed by the gateway reaches the legacy UI flagged as a remedy
                // action.
                Assert.True((bool)reason["isRemedyAction"]);
                // The message task is acknowledged with an empty result; the reason task carries
                // its text under "reason".
                s.SetTaskResult(message, new JObject());
                s.SetTaskResult(reason, new JObject { ["reason"] = "Deploy fix" });
                // Both tasks leave the model once answered.
                s.Model(m => Task(m, "display_message") == null && Task(m, "reason") == null);
                s.Logged("reason given: {\"_ssh\":\"Deploy fix\"}");
            }
        }
    }
}
