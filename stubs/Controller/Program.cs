// Stand-in for the controller server and gateway of the network-access client (not part of src/).
// Usage: dotnet run --project stubs/Controller -- <config.json>
// At start-up it makes its own CA (RSA, self-signed) and issues from it the TLS certificates of the
// controller (HTTPS REST on 127.0.0.1) and of one gateway listener per gateway of each site. Users,
// providers, sites, pushes and answers come from the JSON file (see Config.cs and example.json).
// It prints its addresses first ("controller https://127.0.0.1:PORT", ...), then a log line per event.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace StandIn
{
    public static class Program
    {
        private static readonly object LogLock = new object();

        public static void Log(string text)
        {
            lock (LogLock)
            {
                Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + text);
            }
        }

        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Controller <config.json>");
                return 2;
            }
            var cfg = JsonConvert.DeserializeObject<Config>(File.ReadAllText(args[0]));
            var pki = new Pki(cfg.NextCa);
            var controller = new ControllerService(cfg, pki);

            var gateways = cfg.Sites.SelectMany(s => s.Gateways.Select(g => new Gateway(cfg, pki, s, g))).ToList();
            foreach (var gateway in gateways)
            {
                gateway.Start();
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var serverCertificate = pki.ServerCertificate(cfg.HostName);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, cfg.Port, o =>
                {
                    o.Protocols = HttpProtocols.Http1;
                    o.UseHttps(serverCertificate);
                });
                k.Listen(IPAddress.Loopback, cfg.SamlPort, o => o.Protocols = HttpProtocols.Http1);
            });
            var app = builder.Build();
            app.Run(controller.Handle);
            await app.StartAsync();

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToList();
            var https = addresses.First(a => a.StartsWith("https:"));
            var http = addresses.First(a => a.StartsWith("http:"));
            controller.SamlIdpUrl = http + "/saml/idp";
            Console.WriteLine("controller " + https);
            Console.WriteLine("saml-idp " + controller.SamlIdpUrl);
            Console.WriteLine("ca-sha256 " + Convert.ToHexString(pki.Ca.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)).ToLowerInvariant());
            foreach (var gateway in cfg.Sites.SelectMany(s => s.Gateways.Select(g => (s, g))))
            {
                Console.WriteLine($"gateway {gateway.s.Name}/{gateway.g.Name} 127.0.0.1:{gateway.g.BoundPort} ({gateway.g.Host ?? cfg.HostName})");
            }
            Console.WriteLine("ready");
            await app.WaitForShutdownAsync();
            return 0;
        }
    }
}
