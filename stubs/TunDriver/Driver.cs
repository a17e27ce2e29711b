// Stand-in for the tunnel-driver service: the deployed sites, each a Shared.Vpn.VpnSite on its own
// thread over a SiteDevice (a TUN device with no OS device behind it), and the reports to the client.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Openssl;
using Shared.Vpn;

namespace StandIn
{
    /// <summary>
    /// Runs one SiteDevice per deployed site id and keeps a status map, both guarded by a single
    /// lock; the whole map goes to the latest attached client as on_site_status. Deploy first stops
    /// every site that is no longer wanted, has other settings, has ended its loop or has a
    /// different P12, then creates the missing ones. Each new device starts a background thread
    /// that runs the VpnSite's connection loop. Device callbacks reach the driver through Report
    /// and Relay, and both drop anything from a device that is no longer in the map. Report sends
    /// only when the serialized status differs from the stored one.
    /// </summary>
    public class Driver
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, SiteDevice> _sites = new Dictionary<string, SiteDevice>();
        private readonly Dictionary<string, SiteStatus> _statuses = new Dictionary<string, SiteStatus>();
        private Connection _client;
        private string _tunIp4, _tunIp6;

        /// <summary>The latest connection gets the reports.</summary>
        public void Attach(Connection connection)
        {
            lock (_lock)
            {
                _client = connection;
            }
            Program.Log("client connected");
        }

        public void Detach(Connection connection)
        {
            lock (_lock)
            {
                if (_client == connection)
                {
                    _client = null;
                }
            }
            Program.Log("client disconnected");
        }

        /// <summary>
        /// Sites that are new, changed (a new client certificate too) or whose connection loop has ended
        /// start over with the given certificate and CA; running sites with the same settings keep their tunnels.
        /// </summary>
        public bool Deploy(SiteConfig config)
        {
            var deployment = SiteConfigToDeploy.ToDeployment(config);
            lock (_lock)
            {
                foreach (var name in _sites.Keys.ToList())
                {
                    var wanted = config.Sites.FirstOrDefault(site => site.Id == name);
                    if (wanted.Id == null || wanted != _sites[name].Config || _sites[name].Ended || _sites[name].P12 != config.ClientCertificateP12)
                    {
                        Stop(name);
                    }
                }
                for (var i = 0; i < config.Sites.Count; i++)
                {
                    var name = config.Sites[i].Id;
                    if (!_sites.ContainsKey(name))
                    {
                        _sites[name] = new SiteDevice(this, config.Sites[i], deployment.Sites[i], config.ClientCertificateP12, config.CaCert);
                        _statuses[name] = new SiteStatus { Status = "disconnected" };
                    }
                }
                _tunIp4 = Addresses(config.Sites.Select(site => site.AllocatedIpv4));
                _tunIp6 = Addresses(config.Sites.Select(site => site.AllocatedIpv6));
                Program.Log($"deployed {config.Sites.Count} sites: {string.Join(", ", config.Sites.Select(site => site.Id))}; tun {_tunIp4} {_tunIp6}");
                SendStatus();
            }
            return true;
        }

        public void Undeploy()
        {
            lock (_lock)
            {
                foreach (var name in _sites.Keys.ToList())
                {
                    Stop(name);
                }
                _tunIp4 = _tunIp6 = null;
                Program.Log("undeployed");
                SendStatus();
            }
        }

        public void DropGateway(string site, string gateway)
        {
            SiteDevice device;
            lock (_lock)
            {
                if (!_sites.TryGetValue(site, out device) || device.GatewayId != gateway)
                {
                    return;
                }
            }
            Program.Log($"site {site}: dropping the tunnel to gateway {gateway}");
            device.Site.CloseTunnel();
        }

        /// <summary>A message that cannot go out is answered with a control channel error of the site.</summary>
        public void SendToGateway(string site, string message)
        {
            SiteDevice device;
            lock (_lock)
            {
                _sites.TryGetValue(site, out device);
            }
            if (device == null || !device.Site.SendTo(message))
            {
                Program.Log($"site {site}: control channel message not sent");
                Notify("on_control_channel_error", new { siteId = site });
            }
        }

        private void Stop(string name)
        {
            var device = _sites[name];
            _sites.Remove(name);
            _statuses.Remove(name);
            device.Stop();
        }

        private static string Addresses(IEnumerable<string> addresses)
        {
            var list = addresses.Where(address => address != null).Distinct().ToList();
            return list.Count == 0 ? null : string.Join(",", list);
        }

        /// <summary>Called under the lock: the whole map goes out, so the client always sees every site.</summary>
        private void SendStatus()
        {
            Notify("on_site_status", new { sites = _statuses, tunIp4 = _tunIp4, tunIp6 = _tunIp6 });
        }

        private void Notify(string method, object parameters)
        {
            var client = _client;
            if (client == null)
            {
                return;
            }
            try
            {
                client.Worker.NotificationWithObject(method, parameters);
            }
            catch (IOException e)
            {
                Program.Log($"{method} not sent: {e.Message}");
            }
        }

        private void Report(SiteDevice device, SiteStatus status)
        {
            lock (_lock)
            {
                if (!_sites.TryGetValue(device.Config.Id, out var current) || current != device)
                {
                    return; // a site that was stopped meanwhile
                }
                var previous = JsonConvert.SerializeObject(_statuses[device.Config.Id]);
                if (JsonConvert.SerializeObject(status) == previous)
                {
                    return;
                }
                _statuses[device.Config.Id] = status;
                Program.Log($"site {device.Config.Id}: {status}");
                SendStatus();
            }
        }

        private void Relay(SiteDevice device, string message)
        {
            lock (_lock)
            {
                if (!_sites.TryGetValue(device.Config.Id, out var current) || current != device)
                {
                    return;
                }
            }
            JObject json;
            using (var reader = new JsonTextReader(new StringReader(message)) { DateParseHandling = DateParseHandling.None })
            {
                json = JObject.Load(reader);
            }
            Notify("on_control_channel_message", new { siteId = device.Config.Id, message = json });
        }

        /// <summary>One deployed site: its VpnSite, the thread running it and the device it writes to.</summary>
        private sealed class SiteDevice : ITunDevice
        {
            private readonly Driver _driver;
            private long _packets, _bytes;

            public readonly Site Config;
            public readonly VpnSite Site;
            public readonly string P12;
            public volatile bool Ended;
            public volatile string GatewayId;

            public SiteDevice(Driver driver, Site config, VpnSite site, string p12, string ca)
            {
                _driver = driver;
                P12 = p12;
                Config = config;
                Site = site;
                new Thread(() =>
                {
                    Site.RunConnection(p12, ca, this);
                    Ended = true;
                    Program.Log($"site {Config.Id}: connection loop ended");
                }) { IsBackground = true, Name = "site " + config.Id }.Start();
            }

            public void Stop()
            {
                Site.Logout();
                Site.CloseTunnel(false);
                Program.Log($"site {Config.Id}: stopped; {_packets} IP packets ({_bytes} bytes) counted and dropped");
            }

            public bool WritePacket(byte[] pkt, int len)
            {
                Interlocked.Increment(ref _packets);
                Interlocked.Add(ref _bytes, len);
                return true;
            }

            public void SetSiteStatus(string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion)
            {
                GatewayId = gwid;
                _driver.Report(this, SiteConfigToDeploy.ConvertToSiteStatus(site, gwid, gwhost, gwip, status, error, protocolVersion)[site]);
            }

            /// <summary>A real device would set its routes again here.</summary>
            public void Restart()
            {
                Program.Log($"site {Config.Id}: routes {string.Join(", ", Site.Routes.Concat(Site.DynamicRoutes))}");
            }

            public void SendTo(string site, string msg)
            {
                _driver.Relay(this, msg);
            }
        }
    }
}
