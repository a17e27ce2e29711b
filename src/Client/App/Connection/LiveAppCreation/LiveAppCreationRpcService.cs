/*
 * JSON-RPC service for a connection that is not yet ready. A ready call parses the app type and
 * hands it, with the optional parameters, to LiveAppCreationCommunication to build the live app.
 * Errors that arrive are only logged.
 */
using System;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Connection.ReadyCommunication;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveAppCreation
{
    public class LiveAppCreationRpcService : IJsonRpcService
    {
        private readonly LiveAppCreationCommunication _liveAppCreationCommunication;

        public LiveAppCreationRpcService(LiveAppCreationCommunication liveAppCreationCommunication)
        {
            _liveAppCreationCommunication = liveAppCreationCommunication;
        }

        public void ready(string appTypeString, JObject readyParams)
        {
            // Parsing ignores case, and a failed parse leaves liveAppType at its default, Legacy.
            // For example, "empower" gives Empower and "other" gives Legacy.
            Enum.TryParse(appTypeString, true, out LiveAppType liveAppType);

            Log.Debug("received ready");

            _liveAppCreationCommunication.CreateLiveApp(liveAppType, readyParams?.ToObject<ReadyParams>());
        }

        public void on_error(long code, string message)
        {
            Log.Error($"Error received with code '{code}' and message '{message}'");
        }
    }
}
