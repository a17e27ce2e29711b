/*
 * Receives SimpleSync calls as a JSON-RPC service, hands them to the OnSave and OnEvent callbacks,
 * and logs generic errors.
 */
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.SimpleSync.Contracts;
using Shared.Debug;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncRpc : IJsonRpcService
    {
        public delegate void OnSaveDelegate(JContainer contract);

        public delegate void OnEventDelegate();

        public OnSaveDelegate OnSave;
        public OnEventDelegate OnEvent;

        /// <summary>
        /// Only data is forwarded; url and type are ignored. OnSave must be set before a save
        /// arrives, because it is invoked without a null check.
        /// </summary>
        public void simplesync_save(string url, JContainer data, string type)
        {
            Log.Debug("simplesync_save");
            OnSave(data);
        }

        public void simplesync_event(EventContract eventMessage)
        {
            Log.Debug("simplesync_event");
            OnEvent();
        }

        public void on_error(long code, string message)
        {
            Log.Error(string.Format("Returned generic error with code '{0}' and message '{1}'", code, message));
        }
    }
}
