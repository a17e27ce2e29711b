// Stand-in for the tunnel-driver service: on a real machine a privileged OS service that owns a TUN
// device, its routes and DNS. Not part of src/. It serves the client's pipe (loopback TCP, one JSON-RPC
// message per line, as src/Client/Logic/TunDriver.cs speaks it) and runs each deployed site in the
// project's own Shared.Vpn.VpnSite over a stand-in ITunDevice without any OS device: IP packets from
// the gateways are counted and dropped, and no packets are read from the host.
// Usage: TunDriver <config.json | port>; the file is {"port": N} (0 = any free port).
// It prints "tundriver 127.0.0.1:PORT", then "ready", then a log line per event.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Communication.JsonRpc;
using Shared.Openssl;
using Shared.Openssl.Server;

namespace StandIn
{
    public static class Program
    {
        private static readonly object LogLock = new object();

        // Kept referenced: native code holds the delegate.
        private static readonly OpenSslWrapper.LogCallback ShimLog = text => Log("shim " + text);

        public static void Log(string text)
        {
            lock (LogLock)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + text);
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TunDriver <config.json | port>");
                return 2;
            }

            var port = int.TryParse(args[0], out var number) ? number : (int?)JObject.Parse(File.ReadAllText(args[0]))["port"] ?? 0;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            OpenSslWrapper.set_log_callback(ShimLog, OpenSslWrapper.ShimLogLevel.Info);
            var driver = new Driver();
            var listener = new TcpSocketListener(port, "tundriver", false);
            listener.OnConnectionOpen += socket =>
            {
                var connection = new Connection(driver);
                var worker = new JsonRpcWorker(connection, new TextLineStreamToMessageCommunication(socket), "client", true);
                connection.Worker = worker;
                worker.OnDisconnected += () => driver.Detach(connection);
                driver.Attach(connection);
                worker.Start();
            };
            listener.Start();
            Console.WriteLine($"tundriver 127.0.0.1:{port}");
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
