/*
 * Runs a native proxy on a background thread and, for each site of a deployment, opens a tunnel,
 * registers it with the proxy as a gateway and adds its routes, excluded routes, dynamic routes,
 * DNS servers and search domains. Deploy parses the deployment JSON, returns early on unchanged
 * input and calls Redeploy, which drops earlier gateways and hands each site to ReconnectSite;
 * ReconnectSite then runs ConnectSite on its own thread, which retries until the site connects or
 * fails for good. Native callbacks come back through static delegates and GCHandle pointers:
 * control packets go to the site, a close starts a reconnect unless a redeploy is running, and a
 * new PAC URL is written to the OS proxy settings. Logout restores the OS proxy settings saved by
 * the constructor, removes the gateways and clears all site state. Site statuses live in _sites
 * and are published through OnSiteStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Debug;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Bridges gateway sites to a native proxy instance: each connected site is registered as a
    /// gateway with its routes and DNS settings, and the OS proxy auto-config is pointed at the
    /// proxy's PAC server. Packets never pass through this device, so WritePacket does nothing.
    /// It is also the in-process tunnel driver of proxy mode.
    /// </summary>
    public class ProxyTunDevice : ITunDevice, ITunDriver
    {
        /// <summary>
        /// Raised with the whole _sites collection and the current _ip4 and _ip6, from
        /// SetSiteStatus and MarkAllSitesDown, while _sites is locked.
        /// </summary>
        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        /// <summary>
        /// Raised by SendTo with the site name and the reply parsed by JsonConvert.
        /// </summary>
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        /// <summary>
        /// Raised with the contract's site id when no connected site has that id or when that
        /// site's SendTo returns false.
        /// </summary>
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        // Site errors travel in the site statuses; proxy errors are only logged (ProxyError).
        public event OnErrorDelegate OnError;
        /// <summary>
        /// Raised with true by Connect and with false by Close.
        /// </summary>
        public event OnConnectionChangedDelegate OnConnectionChanged;

        /// <summary>
        /// Statuses keyed by site name: rebuilt by Redeploy(true), updated by SetSiteStatus and
        /// emptied by Logout, each time under a lock on _sites.
        /// </summary>
        private readonly Sites _sites = new Sites();
        /// <summary>
        /// The current parsed deployment; null means nothing is deployed, and then SetSiteStatus,
        /// Redeploy and ConnectSite do nothing.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// Connected sites keyed by site name, guarded by locking the dictionary itself.
        /// ConnectSite adds an entry only after a successful connect, so a site that is still
        /// connecting cannot be found here.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();

        private readonly object _redeployLock = new object();

        /// <summary>
        /// True while Deploy runs Redeploy or while Restart's worker thread runs; VpnProxySiteClose
        /// reads it to skip reconnects.
        /// </summary>
        private bool _redeploying;
        /// <summary>
        /// Handle of the native proxy, set once by the constructor and passed to every
        /// SdpProxyWrapper call.
        /// </summary>
        private readonly IntPtr _proxyPtr = IntPtr.Zero;
        private Thread _sdpProxyThread;
        /// <summary>
        /// Static so the static PAC callback can reach it; each constructed instance replaces it.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// Snapshot of the OS proxy settings taken by the constructor, written back by Logout.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig;

        /// <summary>
        /// The last deployment JSON, certificate and CA; Deploy compares against them to skip
        /// identical input, and ConnectSite passes _p12 and _ca to site.Connect.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        /// <summary>
        /// The first non-null Ip4 and Ip6 among the deployment's sites, in site order.
        /// </summary>
        private string _ip4;
        private string _ip6;
        /// <summary>
        /// Set false by Logout to stop the retry loops in ConnectSite and make ReconnectSite return
        /// at once; Redeploy sets it true again.
        /// </summary>
        private bool _keepConnecting = true;
        private bool _connected;
        private bool _outOfSync = true;

        /// <summary>
        /// The callbacks are held in static readonly fields so the delegates stay reachable for the
        /// garbage collector while native code holds pointers to them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// Set by SdpProxyLoop on the proxy thread; the finalizer and Dispose stop and free the
        /// proxy only while it is true.
        /// </summary>
        private bool _proxyRunning;

        public ProxyTunDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // The handle for this instance is passed as the error callback's parameter.
            GCHandle thisHandle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Each listener gets its start port and maxListenPorts, e.g. 3128 and 3198 with a
            // count of 10 by default.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(thisHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":" + listenPacScriptPort + "/"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // The proxy gets the OS's current PAC script, and, when the enabled HTTP proxy is the
            // only proxy configured, its server:port as the default proxy.
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentOsProxyConfig.GetProxyAutoConfigScript());
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);

            Log.Info("Running EvsaTix Sdp Proxy");

            // sdp_proxy_run blocks, so it runs on a background thread that does not keep the
            // process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        ~ProxyTunDevice()
        {
            // Only a proxy whose loop was seen running is stopped, its thread joined and its
            // handle freed.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 => _ip6;
        public string Ip4 => _ip4;

        /// <summary>
        /// Read without taking _redeployLock.
        /// </summary>
        public bool IsRedeploying => _redeploying;

        public bool Connected => _connected;

        /// <summary>
        /// True until a site configuration has been deployed since Connect or UnDeploy.
        /// </summary>
        public bool OutOfSync => _outOfSync;

        public string DriverName => "SDP proxy";

        /// <summary>
        /// The proxy runs in this process, so there is no connection to make; a new connection
        /// holds no deployment yet.
        /// </summary>
        public void Connect()
        {
            _connected = true;
            _outOfSync = true;
            OnConnectionChanged?.Invoke(true);
        }

        public void Close()
        {
            _connected = false;
            OnConnectionChanged?.Invoke(false);
        }

        public void UnDeploy()
        {
            // Logout with its default undeploy true restores the OS proxy settings and drops every
            // site.
            Logout();
            _outOfSync = true;
        }

        /// <summary>
        /// A configuration without certificate or CA is not deployed and stays out of sync.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            Deploy(Serializer.ToJson(SiteConfigToDeploy.ToDeployment(siteConfig)), siteConfig.ClientCertificateP12, siteConfig.CaCert);
            // Follows whether a deployment is held after Deploy, including one kept from an
            // earlier call when Deploy returned early.
            _outOfSync = _vpnDeployment == null;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            // The level is changed by registering the same log callback again with the new level.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)logLevel);
        }

        public void EnableFIPSMode()
        {
            Log.Warn("FIPS mode is not available in proxy mode; the site tunnels keep their TLS settings.");
        }

        /// <summary>
        /// The control channel gave up on these gateways, so their sites connect again.
        /// </summary>
        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Sites absent from _vpnProxySites, such as ones still connecting, are skipped.
            foreach (DisconnectedGateway gateway in disconnectedSites)
            {
                VpnProxySite site;
                lock (_vpnProxySites)
                {
                    _vpnProxySites.TryGetValue(gateway.SiteId, out site);
                }
                if (site != null)
                    ReconnectSite(site);
            }
        }

        public void Dispose()
        {
            Logout();
            if (_proxyRunning)
            {
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Never Block or make async calls. The NetInterceptor is redirecting ALL traffic. Open DNS connections
        /// will block this network function and cause a deadlock. 
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            // param is the GCHandle made for the site in ConnectSite, so its Target is the
            // VpnProxySite.
            GCHandle gch = (GCHandle)param;
            VpnProxySite site = (VpnProxySite)gch.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            // The native buffer is copied into a managed array of len bytes because
            // HandleControlPacket takes a byte array.
            byte[] managedArray = new byte[len];
            Marshal.Copy(buf, managedArray, 0, len);

            site.HandleControlPacket(managedArray, len, true);
        }

        /// <summary>
        /// Never Block or make async calls. The NetInterceptor is redirecting ALL traffic. Open DNS connections
        /// will block this network function and cause a deadlock. 
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            // param is the GCHandle of the device made in ConnectSite; id is the ProxySiteId
            // returned by sdp_proxy_add_gateway, looked up with GetProxySiteByVpnId.
            if (param != IntPtr.Zero)
            {
                GCHandle gch = (GCHandle)param;
                ProxyTunDevice vpn = (ProxyTunDevice)gch.Target;
                VpnProxySite site = vpn.GetProxySiteByVpnId(id);

                // While a redeploy or restart is running, sites are torn down on purpose, so a
                // close must not start a competing reconnect.
                // ReconnectSite pauses, so it runs on its own thread and not on the proxy's.
                if (!vpn.IsRedeploying && site != null)
                {
                    Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                    new Thread(() => vpn.ReconnectSite(site)) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// param is not used; the message is only logged.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error("[SDP_PROXY] - Error in proxy: " + message);
        }

        protected static void ProxyLog(string message, int level)
        {
            // The native level is cast to LogLevel; a value matching no case is logged as a
            // warning with its message.
            switch ((LogLevel)level)
            {
            case LogLevel.Debug:
                Log.Debug("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Dump:
                Log.Dump("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Error:
                Log.Error("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Fatal:
                Log.Fatal("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Info:
                Log.Info("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Trace:
                Log.Trace("[SDP_PROXY] - " + message);
                break;
            case LogLevel.Warn:
                Log.Warn("[SDP_PROXY] - " + message);
                break;
            default:
                Log.Warn("[SDP_PROXY] - Invalid Log Level. Message: " + message);
                break;
            }
        }

        protected static void ProxyPacUpdated(string pacurl)
        {
            // A null or empty URL is ignored; otherwise a fresh OsProxyConfig holding only the
            // enabled auto-config URL replaces the OS settings.
            if (!string.IsNullOrEmpty(pacurl))
            {
                OsProxyConfig osProxyConfig = new OsProxyConfig();
                osProxyConfig.AutoConfigUrl = pacurl;
                osProxyConfig.IsAutoConfigUrlEnabled = true;
                _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
            }
        }

        /// <summary>
        /// Linear scan under the dictionary lock; returns null when no connected site has that id,
        /// for example after Logout has cleared the dictionary.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (KeyValuePair<string, VpnProxySite> keyValuePair in _vpnProxySites)
                {
                    if (keyValuePair.Value.ProxySiteId == id)
                        return keyValuePair.Value;
                }
            }

            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            // This code should never execute.
            Log.Info("WritePacket: Do Nothing");
            // Reports success without doing anything with the packet.
            return true;
        }

        public void SetSiteStatus(string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            // Status updates are dropped while no deployment is held.
            if (_vpnDeployment == null)
                return;

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                // Each returned pair adds or overwrites the status stored under its site name.
                foreach (KeyValuePair<string, SiteStatus> updatedSite in SiteConfigToDeploy.ConvertToSiteStatus(site, gwid, gwhost, gwip, status, error, protocolVersion))
                {
                    string siteName = updatedSite.Key;
                    SiteStatus siteStatus = updatedSite.Value;
                    _sites.Statuses[siteName] = siteStatus;
                }

                // The delegate is copied to a local first so an unsubscribe between the null check
                // and the call cannot cause a null reference.
                OnSiteStatusChangedDelegate osc = OnSiteStatusChanged;
                osc?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // All three inputs are required; a missing one leaves every field as it was.
            if (deploymentJson == null
                || p12 == null
                || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " " + (p12 == null ? "<null>" : "<p12>") + " " + ca);
                return;
            }

            // the PAC server in the service doesn't check for this condition
            // so this is here as a workaround for evsatix bug #75627
            if (_vpnDeployment != null
                && deploymentJson == _jsonDeployment
                && p12 == _p12
                && ca == _ca)
                return;

            // Parsed deployments are compared with VpnDeployment.Equals, so a change that method
            // does not see does not trigger a redeploy.
            VpnDeployment newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);

            // still the bug - but this time only when the gateway ips change
            // DNS Search domains are not part of VpnDeployment
            // A renewed certificate or CA is kept for later connects without a redeploy.
            if (newDeployment.Equals(_vpnDeployment))
            {
                _p12 = p12;
                _ca = ca;
                return;
            }

            // The flag is set under the lock so Restart does not start in parallel and closes do
            // not trigger reconnects; the finally block clears it even if Redeploy throws.
            lock (_redeployLock)
            {
                _redeploying = true;
            }
            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;

                // Assigned before Redeploy, which reads it, as do the ConnectSite threads it
                // starts.
                _vpnDeployment = newDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendControlChannelMessage(TunDriverControlChannelMessageContract contract)
        {
            string contractJson = Serializer.ToJson(contract);
            // Remove tokens content from log
            contractJson = Regex.Replace(contractJson, "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool isSend = false;
            VpnProxySite site;
            lock(_vpnProxySites)
            {
                _vpnProxySites.TryGetValue(contract.SiteId, out site);
            }
            if (site != null)
            {
                Log.Debug("SendToServer / " + site.Name + " : " + contractJson);
                // Only contract.Message is sent, not the whole contract.
                isSend = site.SendTo(Serializer.ToJson(contract.Message), true);
            }
            if(!isSend)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            // Without a target type JsonConvert returns a generic JSON object, which is what the
            // event carries.
            var msgObj = JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, msgObj);
        }

        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            // A second call while a redeploy or restart runs returns at once; the flag is set
            // before the thread starts so this check catches it.
            lock (_redeployLock)
            {
                if (_redeploying)
                    return;

                _redeploying = true;
            }

            Thread thread = new Thread(() =>
            {
                try
                {
                    // With undeploy false Logout only logs; the teardown is done by
                    // Redeploy(false), which resets the proxy and closes the old tunnels while
                    // keeping the current site statuses.
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });

            thread.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            // Nothing is undone when undeploy is false or no deployment is held.
            if (undeploy && _vpnDeployment != null)
            {
                // Set Previous Options; These was changed during connection
                Log.Info("Restoring OS Proxy Settings: Proxy Auto Config Url: '" + _currentOsProxyConfig.AutoConfigUrl + "'");
                // Writes back the snapshot taken by the constructor.
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);

                // Getting sites
                VpnDeployment vpnDeployment = _vpnDeployment;
                // The fields are cleared and _keepConnecting set false before the sites are
                // closed, so ConnectSite loops stop and close callbacks do not reconnect.
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;

                List<VpnSite> sites = vpnDeployment?.Sites;
                lock (sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (VpnSite site in vpnDeployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite vpnsite = _vpnProxySites[site.Name];
                            if (vpnsite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // Each site's gateway is removed from the proxy, then after 500 ms
                                // the site logs out and its tunnel is closed.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnsite.ProxySiteId);
                                Thread.Sleep(500);
                                vpnsite.Logout();
                                vpnsite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Subscribers first see every site as disconnected; only then are the statuses and
                // connected sites cleared.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Each status loses its host and IP, gets the text "disconnected" and error code 0.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                // Mark status of all sites as disconnected (ok = false)
                foreach (KeyValuePair<string, SiteStatus> site in _sites.Statuses)
                {
                    site.Value.Host = null;
                    site.Value.Ip = null;
                    site.Value.Status = "disconnected";
                    site.Value.ErrorCode = 0;
                }
                OnSiteStatusChangedDelegate osc = OnSiteStatusChanged;
                osc?.Invoke(_sites, _ip4, _ip6);
            }
        }


        /// <summary>
        /// newSites true gives each deployed site a fresh status; false, as used by Restart, keeps
        /// the existing statuses.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (VpnSite site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string newIp4 = null;
            string newIp6 = null;

            // Must be true before ReconnectSite is called, which otherwise returns at once, for
            // example after a Logout.
            _keepConnecting = true;
            // A reset drops every gateway registered by an earlier deployment, and their tunnels
            // are closed, before the new sites are added.
            if(_vpnProxySites.Count > 0)
            {
                // The reset happens only when sites from an earlier deployment are still
                // registered.
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                lock (_vpnProxySites)
                {
                    foreach (VpnProxySite oldSite in _vpnProxySites.Values)
                    {
                        oldSite.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
            }
            foreach (VpnSite site in _vpnDeployment.Sites)
            {
                // Example: site A with Ip6 only, then site B with an Ip4: _ip4 ends as B's address
                // and _ip6 as A's.
                if (newIp4 == null)
                {
                    newIp4 = site.Ip4;
                }
                if (newIp6 == null)
                {
                    newIp6 = site.Ip6;
                }
                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                VpnProxySite client = new VpnProxySite(site, this);                
                // Each site gets its own connect thread, so sites connect in parallel, started 50
                // ms apart.
                ReconnectSite(client);

                _ip4 = newIp4;
                _ip6 = newIp6;
            }
        }

        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
                return;

            // ProxySiteId -1 means the site is not registered with the proxy; a registered one is
            // removed from the proxy and its tunnel closed before the new connect attempt.
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }
            Thread vpnThread = new Thread(() => { ConnectSite(site); })
            {
                IsBackground = true
            };

            vpnThread.Start();
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site)
        {
            // Captured once so this connect reads its DNS settings from one deployment; a null
            // here means Logout ran first.
            VpnDeployment vpnDeployment = _vpnDeployment;
            if (vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            // Recoverable failures retry every 2 s until the site connects, fails for good or
            // Logout clears _keepConnecting.
            while (_keepConnecting)
            {
                SslErrorCode connectResult = site.Connect(_p12, _ca);

                if (connectResult == SslErrorCode.ERR_SUCCESS)
                {
                    lock (_vpnProxySites)
                    {
                        // The site is stored before it is registered; until sdp_proxy_add_gateway
                        // returns, GetProxySiteByVpnId cannot match it by id.
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // Two handles are allocated on each successful connect, one for the site and
                    // one for this device, so the native callbacks can recover both from their
                    // parameters.
                    GCHandle siteGcHandle = GCHandle.Alloc(site);
                    GCHandle gch = GCHandle.Alloc(this);

                    // Null names and addresses are passed as empty strings.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, 
                                                 site.Name ?? "",
                                                 site.Ip4 ?? "",
                                                 site.Ip6 ?? "",
                                                 site.TunnelContext,
                                                 vpnCtrlCallback,
                                                 GCHandle.ToIntPtr(siteGcHandle),
                                                 vpnCloseCallback,
                                                 GCHandle.ToIntPtr(gch));

                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    Log.Info("Registering routes for '" + site.Name + "'");

                    // Log all Static Routes
                    foreach (string route in site.Routes)
                    {
                        string[] routeparts = route.Split('/');

                        if (((routeparts[0].IndexOf(':') == -1) && (site.Ip4 != null)) ||
                            ((routeparts[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    // Log all Excluded Routes
                    foreach (string route in site.ExcludedRoutes)
                    {
                        // Excluded routes are filtered by address family the same way as static
                        // routes.
                        string[] routeparts = route.Split('/');

                        if (((routeparts[0].IndexOf(':') == -1) && (site.Ip4 != null)) ||
                            ((routeparts[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    // Log all Dynamic Entitlement Routes
                    foreach (string route in site.DynamicRoutes)
                    {
                        // Dynamic entitlement routes pass the same filter and are added as
                        // ordinary routes.
                        string[] routeparts = route.Split('/');

                        if (((routeparts[0].IndexOf(':') == -1) && (site.Ip4 != null)) ||
                            ((routeparts[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    if (site.Ip4 != null)
                        Log.Info("Allocated IP4: " + site.Ip4 + " IP6: " + site.Ip6);

                    bool hasDnsServer4 = false;
                    // Only servers without a colon, that is IPv4, are added, and only when the
                    // site has an Ip4.
                    foreach (string nameServer in vpnDeployment.DnsServers ?? new List<string>())
                    {
                        if (nameServer.IndexOf(':') == -1 && site.Ip4 != null)
                        {
                            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, nameServer);
                            Log.Info("DNS Server: " + nameServer);
                            hasDnsServer4 = true;
                        }
                    }

                    // Without an IPv4 DNS server, search domains and the DNS rewriter are skipped;
                    // break still ends the retry loop since the site is connected.
                    if (!hasDnsServer4)
                        break;

                    bool hasDnsMapping = false;
                    foreach (string domain in vpnDeployment.SearchDomains ?? new List<string>())
                    {
                        string searchDomain = domain;
                        // An entry with the "dns.server." prefix names a DNS server and the search
                        // domain it serves.
                        if (domain.StartsWith("dns.server."))
                        {
                            hasDnsMapping = true;
                            int dnsStart = "dns.server.".Length;
                            if (domain.IndexOf(':', dnsStart) == -1)
                            {
                                // Handle DNS mapped to IP
                                int periods = 0;
                                int idx = dnsStart;
                                while ((periods < 4) && (((idx = domain.IndexOf('.', idx + 1)) != -1)))
                                {
                                    periods++;
                                }
                                searchDomain = domain.Substring(idx + 1);
                                Log.Info("DNS Server: " + domain.Substring(dnsStart, (idx == -1 ? domain.Length : idx) - dnsStart) + " will be used for DNS Search Domain: " + searchDomain);
                            }
                            else
                            {
                                // Handle DNS mapped to named alias for an IP
                                int idx = domain.IndexOf('.', dnsStart);
                                // The text between the prefix and the next period is the server
                                // alias and the rest is the search domain; an entry without a
                                // period there yields an empty search domain and a warning.
                                if (idx != -1)
                                {
                                    searchDomain = domain.Substring(idx + 1);
                                    Log.Info("DNS Server: " + domain.Substring(dnsStart, idx - dnsStart) + " will be used for DNS Search Domain: " + searchDomain);
                                }
                                else
                                {
                                    searchDomain = string.Empty;
                                    Log.Warn("Invalid DNS Search Domain: " + domain);
                                }
                            }
                        }
                        // Empty search domains, from invalid entries, are not added.
                        if (searchDomain != string.Empty)
                        {
                            SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomain);
                            Log.Info("DNS domain: " + searchDomain);
                        }
                    }

                    // The rewriter gets every server and domain, IPv6 and unprefixed ones
                    // included, but only when some entry used the "dns.server." prefix.
                    string dnsServers = string.Join(",", vpnDeployment.DnsServers ?? new List<string>());
                    string searchDomains = string.Join(",", vpnDeployment.SearchDomains ?? new List<string>());

                    if (hasDnsMapping)
                        SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServers, searchDomains);

                    // A successful connect ends the retry loop.
                    break;
                }
                else if (connectResult != SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR
                         && connectResult != SslErrorCode.ERR_CONNECT_CA_CERT_ERROR
                         && connectResult != SslErrorCode.ERR_CONNECT_NAME_ERROR)
                {
                    // Other errors wait 2 s before the next attempt.
                    Thread.Sleep(2000);
                }
                else
                {
                    // Certificate, CA and name errors stop retrying; the site stays in
                    // _vpnProxySites but is not registered with the proxy.
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    break;
                }
            }
        }

        /// <summary>
        /// The route must have the form address/prefix; the two parts are passed separately to the
        /// proxy.
        /// </summary>
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] routeparts = route.Split('/');

                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeparts[0], routeparts[1], siteId);
            }
        }
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] routeparts = route.Split('/');

                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeparts[0], routeparts[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route added by AddSiteRoute, using the same address/prefix split.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] routeparts = route.Split('/');

                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeparts[0], routeparts[1], siteId);
            }
        }

        private void SdpProxyLoop()
        {
            // The flag stays true while sdp_proxy_run blocks; a non-zero exit code is thrown as an
            // exception on the proxy thread.
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                int exitcode = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
                if (exitcode != 0)
                    throw new ApplicationException("SdpProxy Aborted!");
            }
            _proxyRunning = false;
        }
    }
}
