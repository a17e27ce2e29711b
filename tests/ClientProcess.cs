using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;
using Shared.Openssl;
using Shared.Websocket;

namespace Tests
{
    /// <summary>
    /// Starts the program (app/, built as client.dll beside the tests) the way a user does, in its
    /// own process with a new data folder.
    /// </summary>
    public sealed class ClientProcess : IDisposable
    {
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "client-test-" + Guid.NewGuid());
        public readonly int UiPort = FreePort();
        public readonly StringWriter Output = new StringWriter();
        private readonly Process _process;

        public ClientProcess(string mode, params string[] options) : this(null, mode, options)
        {
        }

        /// <summary>Starts the program with these environment variables added (e.g. DISPLAY).</summary>
        public ClientProcess(IDictionary<string, string> environment, string mode, params string[] options)
        {
            Directory.CreateDirectory(DataFolder);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Stand-in for the OS handler that opens URLs (a browser): it notes each URL for the test.
            var opener = Path.Combine(DataFolder, "bin", "xdg-open");
            Directory.CreateDirectory(Path.GetDirectoryName(opener));
            File.WriteAllText(opener, $"#!/bin/sh\n# stand-in for the OS URL opener\necho \"$1\" >> '{Path.Combine(DataFolder, "opened")}'\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            start.Environment["PATH"] = Path.GetDirectoryName(opener) + ":" + Environment.GetEnvironmentVariable("PATH");
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                start.Environment[variable.Key] = variable.Value;
            }
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "client.dll"), mode, "--data", DataFolder,
                         "--ui-port", UiPort.ToString(), "--log", "debug" })
            {
                start.ArgumentList.Add(argument);
            }
            foreach (var option in options)
            {
                start.ArgumentList.Add(option);
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => Output.WriteLine(e.Data);
            _process.ErrorDataReceived += (s, e) => Output.WriteLine(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The client mode with no tunnel-driver service behind its pipe port, for jobs that end at
        /// sign-in.
        /// </summary>
        public static ClientProcess WithoutTunnelDriver(params string[] options) =>
            new ClientProcess("client", new[] { "--tun-port", FreePort().ToString() }.Concat(options).ToArray());

        /// <summary>
        /// Connects an Empower UI that asks the client to sign in by itself where it can.
        /// </summary>
        public UiConnection ConnectEmpower()
        {
            var ui = ConnectUi();
            ui.Rpc.NotificationWithObject("ready", new object[] { "empower", new { autoLogin = true } });
            return ui;
        }

        public bool WaitForExit(int milliseconds) => _process.WaitForExit(milliseconds);

        /// <summary>
        /// Waits for the program to open a URL with the OS handler, and returns the URLs opened.
        /// </summary>
        public string[] OpenedUrls()
        {
            var opened = Path.Combine(DataFolder, "opened");
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(opened) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllLines(opened);
        }

        public bool HasExited => _process.HasExited;

        public UiConnection ConnectUi()
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    return new UiConnection(UiPort, OutputTail);
                }
                catch (Exception e)
                {
                    if (DateTime.UtcNow >= deadline || _process.HasExited)
                    {
                        throw new TimeoutException("The UI could not connect. " + OutputTail(), e);
                    }
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>The last lines the program printed, for the message of a wait on it that failed.</summary>
        public string OutputTail() =>
            "The client's output ends:\n" + string.Join("\n", Output.ToString().Split('\n').TakeLast(40));

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill(true);
                _process.WaitForExit(5000);
            }
            Directory.Delete(DataFolder, true);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Plays the local UI: the project's websocket client with a JSON-RPC worker that records what
    /// the client pushes (Empower's setModel, Legacy's simplesync.save).
    /// </summary>
    public sealed class UiConnection : IJsonRpcService, IDisposable
    {
        public readonly JsonRpcWorker Rpc;
        public readonly BlockingCollection<JObject> Models = new BlockingCollection<JObject>();

        private readonly Func<string> _clientOutput;

        public UiConnection(int port, Func<string> clientOutput)
        {
            _clientOutput = clientOutput;
            var socket = new SocketCommunication(new Uri($"tcp://127.0.0.1:{port}"), 5, "ui");
            socket.Connect();
            var websocket = new WebsocketClientConnection(socket, "ui");
            websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
            Rpc = new JsonRpcWorker(this, websocket, "ui", true);
            Rpc.Start();
        }

        public bool setModel(string view, JToken viewData, JToken appSettings, JToken tunSettings)
        {
            Models.Add(new JObject { ["view"] = view, ["viewData"] = viewData, ["appSettings"] = appSettings, ["tunSettings"] = tunSettings });
            return true;
        }

        public void simplesync_save(string url, JObject data, string type)
        {
            Models.Add(data);
        }

        public void on_error(long code, string message)
        {
        }

        /// <summary>
        /// Answers the user approval that a new client asks for before its first sign-in.
        /// </summary>
        public void ApproveOnboarding()
        {
            WaitForModel(m => (string)m["view"] == "login");
            Call("verifyUserApproval");
            WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["userApproval"] == true);
        }

        /// <summary>
        /// Signs in with a user's credentials through each onboarding step, as the UI does.
        /// </summary>
        public void SignIn(string controllerUrl, string username, string password, bool rememberMe = false, string provider = "local")
        {
            ApproveOnboarding();
            Call("setDisplayName", "Test device");
            WaitForModel(m => (bool?)m["viewData"]?["onboarding"]?["displayNameExists"] == true);
            Call("setUrl", controllerUrl);
            WaitForModel(m => m["viewData"]?["profile"]?["certificate"] != null);
            Call("verifyCertificate");
            WaitForModel(m => (m["viewData"]?["profile"]?["idp"]?["providers"] as JArray)?.Any(p => (string)p == provider) == true);
            Call("setIdentityProvider", provider);
            WaitForModel(m => (string)m["viewData"]?["login"]?["type"] == "credentials");
            Call("loginCredentials", username, password, rememberMe);
        }

        /// <summary>
        /// Calls the client as the UI does once a step shows: the client answers -2 while the step
        /// the call is meant for has not replaced the previous one yet, so that answer is retried.
        /// </summary>
        public object Call(string method, params object[] parameters)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try
                {
                    return Rpc.Request<object>(method, parameters);
                }
                catch (RpcException e) when (e.RpcError.Code == -2 && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Waits for the first pushed model that passes the check.
        /// </summary>
        public JObject WaitForModel(Func<JObject, bool> check, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (Models.TryTake(out var model, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (check(model))
                {
                    return model;
                }
            }
            throw new TimeoutException("No matching model arrived. " + _clientOutput());
        }

        public void Dispose()
        {
            Rpc.Dispose();
        }
    }
}
