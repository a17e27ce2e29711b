// Stand-in for the tunnel-driver service: the JSON-RPC methods one client connection may call.
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace StandIn
{
    public class Connection : IJsonRpcService
    {
        private readonly Driver _driver;

        public JsonRpcWorker Worker;

        public Connection(Driver driver)
        {
            _driver = driver;
        }

        public bool deploy(SiteConfig config)
        {
            return _driver.Deploy(config);
        }

        public bool undeploy()
        {
            _driver.Undeploy();
            return true;
        }

        public bool enable_fips()
        {
            // This only logs and returns true; nothing in this stub switches to FIPS mode.
            Program.Log("FIPS mode enabled");
            return true;
        }

        public void set_log_level(int level)
        {
            Log.Level = (LogLevel)level;
            Program.Log($"log level {Log.Level}");
        }

        /// <summary>The client gave up on these gateways: their tunnels are dropped and connect again.</summary>
        public void gateway_disconnected(JArray gateways)
        {
            foreach (var gateway in gateways.OfType<JObject>())
            {
                _driver.DropGateway((string)gateway["site-id"], (string)gateway["gw-id"]);
            }
        }

        public void control_channel_message(string siteId, JObject message)
        {
            _driver.SendToGateway(siteId, message.ToString(Formatting.None));
        }

        public void on_error(long code, string message)
        {
            Program.Log($"client error {code}: {message}");
        }
    }
}
