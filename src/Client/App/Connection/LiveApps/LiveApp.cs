/*
 * Base for live apps. It holds the JSON-RPC worker and whether the connection is the main one, and
 * it implements service upgrade and disconnect waiting through that worker. Subclasses supply the
 * RPC service, ready handling, shutdown and disposal.
 */
using Shared.Client.App.Connection.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Client.App.Connection.LiveApps
{
	public abstract class LiveApp : ILiveApp
	{
		public bool IsMainConnection { get; }
		protected readonly JsonRpcWorker JsonRpcWorker;

		protected LiveApp(JsonRpcWorker jsonRpcWorker, bool isMainConnection)
		{
			JsonRpcWorker = jsonRpcWorker;
			IsMainConnection = isMainConnection;
		}

		public void UpgradeService()
		{
			// Installs the subclass's JsonRpcService on the worker.
			JsonRpcWorker.UpgradeService(JsonRpcService);
		}

		public void WaitDisconnect()
		{
			// Blocks until the worker reports a disconnect; LiveAppHandler calls this on each
			// connection's own thread.
			JsonRpcWorker.WaitForDisconnect();
		}

		public abstract void Ready();
		public abstract IJsonRpcService JsonRpcService { get; }
		public abstract void Shutdown();
		public abstract void Dispose();
	}
}
