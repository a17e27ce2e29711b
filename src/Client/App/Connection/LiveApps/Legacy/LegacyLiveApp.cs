/*
 * Adapts the legacy UI protocol to a live app. LiveLogic handles UI requests through a LiveRpc
 * service. It pushes state back through a SimpleSync connection on the same JSON-RPC worker. Ready
 * and Shutdown forward to the logic, and Dispose disposes both the logic and the sync connection.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.SimpleSync;

namespace Shared.Client.App.Connection.LiveApps.Legacy
{
	public class LegacyLiveApp : LiveApp
	{
		private readonly LiveLogic _liveLogic;

		private readonly SimpleSyncConnection _simpleSyncConnection;

		public override IJsonRpcService JsonRpcService { get; }

		public LegacyLiveApp(
			JsonRpcWorker jsonRpcWorker,
			IActionCenterConsumer actionCenter,
			bool isMainConnection,
			bool useLimitedRpc = false)
			: base(jsonRpcWorker, isMainConnection)
		{
			// The logic is given this app so that its state pushes come back through Save.
			_liveLogic = new LiveLogic(actionCenter, this, useLimitedRpc);

			JsonRpcService = new LiveRpc(_liveLogic);

			_simpleSyncConnection = new SimpleSyncConnection(jsonRpcWorker);
		}

		public override void Ready()
		{
			_liveLogic.Ready();
		}

		public override void Dispose()
		{
			_liveLogic.Dispose();
			_simpleSyncConnection.Dispose();
		}

		public override void Shutdown()
		{
			_liveLogic.Shutdown();
		}

		public void Save(object data)
		{
			_simpleSyncConnection.Save(data, "");
		}
	}
}
