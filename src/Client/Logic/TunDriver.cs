using System.Collections.Generic;
using System.IO;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;

namespace Shared.Client.Logic
{
    /// <summary>
    /// The default ITunDriver: a separate tunnel-driver service reached over JSON-RPC.
    /// Requests to the service: "deploy" {config: SiteConfig} -> bool, "undeploy" -> bool,
    /// "enable_fips" -> bool. Notifications to the service: "set_log_level" {level: int},
    /// "gateway_disconnected" {gateways: [DisconnectedGateway]}, "control_channel_message"
    /// {siteId, message}. What the service sends back is listed on TunDriverRpcService.
    /// </summary>
    public class TunDriver : ITunDriver
    {
        private readonly TunDriverCommunication _communication;
        private bool _outOfSync = true;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnErrorDelegate OnError;
        public event OnConnectionChangedDelegate OnConnectionChanged;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// True until a configuration has been deployed over the current connection.
        /// </summary>
        public bool OutOfSync => _outOfSync;

        public bool Connected => _communication.Status == TunDriverCommunicationStatus.Connected;

        public string DriverName => "TUN driver service";

        public TunDriver(TunDriverCommunication communication)
        {
            _communication = communication;
            _communication.OnCommunicationStatusChanged += HandleCommunicationStatusChanged;
            _communication.Service.OnSiteStatusChanged += HandleSiteStatusChanged;
            _communication.Service.OnError += HandleError;
            _communication.Service.OnControlChannelMessageReceived += HandleControlChannelMessageReceived;
            _communication.Service.OnControlChannelErrorReceived += HandleControlChannelErrorReceived;
        }

        public void Connect()
        {
            _communication.Connect();
        }

        public void Close()
        {
            _communication.Close();
        }

        public void UnDeploy()
        {
            if (Request("undeploy", new { }))
            {
                _outOfSync = true;
            }
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            Log.Debug($"Deploying site configuration to the TUN driver: {siteConfig}");
            _outOfSync = !Request("deploy", new { config = siteConfig });
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.Notify("set_log_level", new { level = (int) logLevel });
        }

        public void EnableFIPSMode()
        {
            Request("enable_fips", new { });
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            _communication.Notify("gateway_disconnected", new { gateways = disconnectedSites });
        }

        /// <summary>
        /// A message that cannot be handed to the service is reported as a control channel error
        /// of its site.
        /// </summary>
        public void SendControlChannelMessage(TunDriverControlChannelMessageContract contract)
        {
            try
            {
                _communication.Notify("control_channel_message", contract);
            }
            catch (IOException ex)
            {
                Log.Warn($"Control channel message for site '{contract.SiteId}' not sent: {ex.Message}");
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        public void Dispose()
        {
            _communication.OnCommunicationStatusChanged -= HandleCommunicationStatusChanged;
            _communication.Service.OnSiteStatusChanged -= HandleSiteStatusChanged;
            _communication.Service.OnError -= HandleError;
            _communication.Service.OnControlChannelMessageReceived -= HandleControlChannelMessageReceived;
            _communication.Service.OnControlChannelErrorReceived -= HandleControlChannelErrorReceived;
            _communication.Dispose();
        }

        /// <summary>
        /// Sends a request answered with true or false. An error reply is raised as OnError and
        /// counts as false; a lost connection throws IOException.
        /// </summary>
        private bool Request(string method, object parameters)
        {
            try
            {
                return _communication.Request<bool>(method, parameters);
            }
            catch (RpcException ex)
            {
                _communication.Service.on_error(ex.RpcError.Code, ex.RpcError.Message);
                return false;
            }
        }

        private void HandleCommunicationStatusChanged(TunDriverCommunicationStatus status)
        {
            // Whatever the service held before this connection is unknown, so it is resynchronized.
            _outOfSync = true;
            OnConnectionChanged?.Invoke(status == TunDriverCommunicationStatus.Connected);
        }

        private void HandleSiteStatusChanged(Sites sites, string tunIp4, string tunIp6)
        {
            OnSiteStatusChanged?.Invoke(sites, tunIp4, tunIp6);
        }

        private void HandleError(Provider.Interfaces.TunDriverError code, string message)
        {
            OnError?.Invoke(code, message);
        }

        private void HandleControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void HandleControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }
    }
}
