/*
 * Sends model snapshots to the Empower UI as JSON-RPC "setModel" requests through the given
 * worker. An IOException from a request is logged and not rethrown, other exceptions still reach
 * the caller, and the bool reply is discarded.
 */
using System.IO;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerContractSender
    {
        private readonly JsonRpcWorker _jsonRpc;

        public EmpowerContractSender(JsonRpcWorker jsonRpc)
        {
            _jsonRpc = jsonRpc;
        }

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        private void SendContract(string method, SetModelContract contract)
        {
            try
            {
                _jsonRpc.RequestWithObject<bool>(method, contract);
            }
            catch (IOException e)
            {
                Debug.Log.Error($"Sending empower contract failed: {e.Message}");
            }
        }

    }
}
