using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Receives the notifications of the tunnel-driver service and raises them as events:
    /// on_site_status {sites: {siteName: SiteStatus}, tunIp4, tunIp6}, on_error {code, message}
    /// (code is a TunDriverError), on_control_channel_message {siteId, message} and
    /// on_control_channel_error {siteId}.
    /// </summary>
    public class TunDriverRpcService : IJsonRpcService
    {
        private const long JsonRpcInvalidRequest = -32600;
        private const long JsonRpcMethodNotFound = -32601;
        private const long JsonRpcInvalidParams = -32602;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnErrorDelegate OnError;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        public void on_site_status(JObject sites, string tunIp4, string tunIp6)
        {
            var statuses = sites?.ToObject<Dictionary<string, SiteStatus>>() ?? new Dictionary<string, SiteStatus>();
            Log.Debug($"Site status from TUN driver: {string.Join("; ", statuses.Select(status => $"{status.Key}: {status.Value}"))}, tunIp4 '{tunIp4}', tunIp6 '{tunIp6}'");
            OnSiteStatusChanged?.Invoke(new Sites.Types.Sites(statuses), tunIp4, tunIp6);
        }

        /// <summary>
        /// Driver errors carry a TunDriverError code. JSON-RPC error replies that match no request
        /// arrive here too; their standard codes are mapped to the nearest driver error.
        /// </summary>
        public void on_error(long code, string message)
        {
            TunDriverError error;
            switch (code)
            {
                case JsonRpcInvalidRequest:
                    error = TunDriverError.InvalidRequest;
                    break;
                case JsonRpcMethodNotFound:
                    error = TunDriverError.NoSuchMethod;
                    break;
                case JsonRpcInvalidParams:
                    error = TunDriverError.IllegalParameter;
                    break;
                default:
                    error = Enum.IsDefined(typeof(TunDriverError), (int) code) ? (TunDriverError) (int) code : TunDriverError.Unknown;
                    break;
            }

            Log.Warn($"TUN driver error {error} ({code}): {message}");
            OnError?.Invoke(error, message);
        }

        public void on_control_channel_message(string siteId, JObject message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        public void on_control_channel_error(string siteId)
        {
            Log.Debug($"Control channel error from TUN driver for site '{siteId}'");
            OnControlChannelErrorReceived?.Invoke(siteId);
        }
    }
}
