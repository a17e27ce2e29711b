/*
 * Sends SimpleSync save messages over a JSON-RPC worker and passes through the worker's blocking
 * start and disposal.
 */
using System;
using System.IO;
using Shared.Communication.JsonRpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Communication.SimpleSync.Contracts;
using Shared.Debug;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncConnection : IDisposable
    {
        private readonly IRpcCommunication _rpc;

        public SimpleSyncConnection(JsonRpcWorker jsonRpcWorker)
        {
            _rpc = jsonRpcWorker;
        }

        public void StartBlocking()
        {
            _rpc.StartBlocking();
        }

        /// <summary>
        /// Wraps root and url in a SaveContract sent as "simplesync.save" and discards the reply.
        /// An IOException is only logged, so such a failed save never reaches the caller, while
        /// other exceptions still propagate.
        /// </summary>
        public void Save(object root, string url)
        {
            var saveContract = new SaveContract {Data = root, Url = url};
            try
            {
                _rpc.RequestWithObject<object>("simplesync.save", saveContract);
            }
            catch (IOException e)
            {
                Log.Error($"SimpleSync.save failed. Reason: {e.Message}");
            }
        }

        public void Dispose()
        {
            _rpc.Dispose();
        }
    }
}
