/*
 * Runs the client in its service and headless modes end to end, each test starting a controller
 * process and a tun-driver process. The first test connects a JSON-RPC configurator to the
 * service's loopback port. It sends configuration in steps and polls get_status until each
 * expected error or state appears, then removes the configuration. The second test fills a data
 * folder with settings, credentials and the controller's CA, starts headless mode on it, and
 * watches the controller log for a gateway login. Both tests take the CA from the controller's
 * HTTPS endpoint through CaPem, and both put the last status and the process logs into failure
 * messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Launcher;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Client.Tokens;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Openssl;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Controller setup shared by both tests: one local-database provider, the user alice, and
        /// one site with one gateway, a route and an allocated address. The headless test waits for
        /// this site and gateway name in the controller log.
        /// </summary>
        private const string ControllerConfig = @"{
            ""providers"": [ { ""name"": ""local"", ""displayName"": ""Local users"", ""type"": ""localdatabase"", ""id"": ""6f1c1c3e-1d7a-4a39-9d3b-3f5f3a0d2a10"" } ],
            ""users"": [ { ""username"": ""alice"", ""password"": ""wonderland"", ""provider"": ""local"" } ],
            ""sites"": [ { ""name"": ""Office"", ""id"": ""0b8e7d4c-2f6a-4b1e-8c3d-5a6f7e8d9c01"", ""gateways"": [ { ""name"": ""gw-office"" } ],
                           ""routes"": [ ""10.1.0.0/16"" ], ""allocatedIp"": { ""v4"": ""100.64.1.10"" } } ]
        }";

        /// <summary>
        /// Plays the configurator: JSON-RPC over the service's loopback TCP port, one message a line.
        /// </summary>
        private sealed class Configurator : IJsonRpcService, IDisposable
        {
            /// <summary>
            /// Set only inside the constructor's connect loop; Call and Dispose rely on it being
            /// set.
            /// </summary>
            private readonly JsonRpcWorker _rpc;

            public Configurator(int port)
            {
                // The whole connect is retried until a get_status request answers, because the
                // service may not be listening yet. Each failure before the 20 second deadline
                // waits 200 ms and starts again with a new socket; a failure after the deadline
                // leaves the constructor as an exception.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (true)
                {
                    try
                    {
                        var socket = new SocketCommunication(new Uri($"tcp://127.0.0.1:{port}"), 5, "configurator");
                        socket.Connect();
                        // The worker gets this object as its handler and reads and writes one text
                        // line per message over the socket. It must be started before Call can
                        // receive answers.
                        _rpc = new JsonRpcWorker(this, new TextLineStreamToMessageCommunication(socket), "configurator", true);
                        _rpc.Start();
                        // A full round trip shows the service answers JSON-RPC, not just that the
                        // port accepts connections.
                        Call("get_status");
                        return;
                    }
                    catch (Exception) when (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(200);
                    }
                }
            }

            /// <summary>
            /// Blocking request; the parameters go out in order, and the reply is read as a JSON
            /// object.
            /// </summary>
            public JObject Call(string method, params object[] parameters) => _rpc.Request<JObject>(method, parameters);

            /// <summary>
            /// Asks get_status until the check passes.
            /// </summary>
            public JObject WaitForStatus(Func<JObject, bool> check, Func<string> output)
            {
                // The first status is fetched before any deadline check, so a check that passes at
                // once returns without waiting. After that it polls every 300 ms, and a timeout
                // fails the test with the last status and the caller's output.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                var status = Call("get_status");
                while (!check(status))
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Assert.Fail($"Last status {status}\n{output()}");
                    }
                    Thread.Sleep(300);
                    status = Call("get_status");
                }
                return status;
            }

            /// <summary>
            /// Needed by IJsonRpcService and left empty, so the tests judge only by status replies.
            /// </summary>
            public void on_error(long code, string message)
            {
            }

            public void Dispose() => _rpc.Dispose();
        }

        /// <summary>
        /// Downloads the controller's CA certificate as PEM from its certificate-authority
        /// endpoint, blocking on .Result because the tests run synchronously.
        /// </summary>
        private static string CaPem(string controllerUrl)
        {
            using (var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (a, b, c, d) => true }))
            {
                return (string)JObject.Parse(http.GetStringAsync(controllerUrl + "/certificate-authority/ca/").Result)["certificate"];
            }
        }

        /// <summary>
        /// Writes the bytes to a new temp file and returns its path; the test deletes the file at
        /// the end.
        /// </summary>
        private static string TempFile(byte[] content)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, content);
            return file;
        }

        [Fact]
        public void ConfiguratorSetsUpTheServiceWhichSignsInByItself()
        {
            using (var controller = new StandInProcess("Controller", ControllerConfig))
            using (var tunDriver = new StandInProcess("TunDriver", "{}"))
            using (var key = RSA.Create(2048))
            {
                var url = controller.Addresses["controller"];
                var caFile = TempFile(Encoding.ASCII.GetBytes(CaPem(url)));
                // A self-signed client certificate exported with its key as password-protected
                // PKCS#12, valid from one day before now to one day after.
                var request = new CertificateRequest("CN=service-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certificateFile = TempFile(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))
                    .Export(X509ContentType.Pkcs12, "secret"));
                // The service listens on a free port chosen here. Only the port part of the
                // tun-driver's host:port address is passed on.
                var port = ClientProcess.FreePort();
                using (var client = new ClientProcess("service", "--service-port", port.ToString(), "--tun-port", tunDriver.Addresses["tundriver"].Split(':')[1]))
                using (var configurator = new Configurator(port))
                {
                    // Client output and controller log are joined into any failure message.
                    Func<string> output = () => client.Output + controller.Log();
                    // The first config has a wrong password and no CA, so the first expected error
                    // is the missing trusted CA, not the password.
                    configurator.Call("send_config", new JObject
                        { ["username"] = "alice", ["password"] = "wrong", ["controllerurl"] = url, ["identityProvider"] = "local" });
                    // An attempt that was under way when the config came may still show its own error first.
                    configurator.WaitForStatus(s => s["errors"]?.ToString().Contains("Missing trusted CA certificate") == true, output);

                    // Only the CA path is sent, and the earlier username and password stay, so the
                    // next expected error is the rejected password.
                    configurator.Call("send_config", new JObject { ["trustedCertificatePath"] = caFile });
                    configurator.WaitForStatus(s => s["errors"]?.ToString().Contains("Check your username and password") == true, output);

                    // The correct password plus the client certificate. Every entry in the reply's
                    // results must report success before the status is awaited.
                    var sent = configurator.Call("send_config", new JObject { ["username"] = "alice", ["password"] = "wonderland",
                        ["authenticationCertificateName"] = certificateFile, ["authenticationCertificatePassword"] = "secret" });
                    Assert.All(sent["results"], result => Assert.True((bool)result["success"], result.ToString()));
                    configurator.WaitForStatus(s => (string)s["status"] == "Connected", output);
                    // Every config entry must read as configured, and the non-empty values must be
                    // exactly these two, in this order.
                    var configs = configurator.Call("get_config")["configs"];
                    Assert.All(configs, config => Assert.True((bool)config["configured"], config.ToString()));
                    Assert.Equal(new[] { "127.0.0.1", "local" },
                        configs.Where(c => (string)c["value"] != "").Select(c => (string)c["value"]));

                    // Removing the configuration must bring the service back to Idle and clear
                    // every configured flag.
                    Assert.True((bool)configurator.Call("remove_config")["success"]);
                    configurator.WaitForStatus(s => (string)s["status"] == "Idle", output);
                    Assert.DoesNotContain(configurator.Call("get_config")["configs"], c => (bool)c["configured"]);
                }
                // The temp files are deleted only when the test gets this far.
                File.Delete(caFile);
                File.Delete(certificateFile);
            }
        }

        [Fact]
        public void HeadlessSignsInWithWhatIsStored()
        {
            using (var controller = new StandInProcess("Controller", ControllerConfig))
            using (var tunDriver = new StandInProcess("TunDriver", "{}"))
            {
                var url = controller.Addresses["controller"];
                // What an administrator or a previous sign-in leaves in the data folder.
                var data = Path.Combine(Path.GetTempPath(), "headless-test-" + Guid.NewGuid());
                Directory.CreateDirectory(data);
                File.WriteAllText(Path.Combine(data, "settings.json"), "{\"displayName\": \"Test device\", \"preferredProvider\": \"local\"}");
                // Credentials and the CA are written through the project's own FileSecureStorage.
                // The CA is keyed by the loopback address string and stored as base64 of the DER
                // bytes read from the downloaded PEM.
                var storage = new FileSecureStorage(data);
                storage.StoreCredentials(new Credentials("alice", "wonderland"));
                storage.StoreCaCertificate("127.0.0.1", Convert.ToBase64String(X509Certificate2.CreateFromPem(CaPem(url)).RawData));
                using (var client = new ClientProcess("headless", "--data", data, "--controller", url, "--tun-port", tunDriver.Addresses["tundriver"].Split(':')[1]))
                {
                    // Success shows only in the controller log, which is polled every 300 ms for
                    // up to 20 seconds; a timeout fails the test with both logs.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!controller.Log().Contains("gateway Office/gw-office login accepted: user alice"))
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            Assert.Fail(client.Output + controller.Log());
                        }
                        Thread.Sleep(300);
                    }
                }
                // Deleted recursively, along with anything the headless process wrote there.
                Directory.Delete(data, true);
            }
        }
    }
}
