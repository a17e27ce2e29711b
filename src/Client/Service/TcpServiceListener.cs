/*
 * Accepts TCP connections on a port and turns each one into a live app session over a websocket.
 * The constructor wires the connection-open handler, and Start begins listening. Each opened
 * connection is wrapped in a started WebsocketServerConnection and handed to the live app handler.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Openssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service {
	public class TcpServiceListener : IServiceListener {

		private readonly TcpSocketListener _tcpListener;
		private readonly LiveAppHandler _liveAppHandler;

		public TcpServiceListener(IActionCenterConsumer actionCenter, int port, bool quitOnConnectionLost)
		{
			// The full RPC set, not the limited one.
			_liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, false);
			_tcpListener = new TcpSocketListener(port, "Service", quitOnConnectionLost);
			_tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
		}

		public void Dispose(bool killConnections)
		{
			_tcpListener.Dispose();
			_liveAppHandler.Dispose(killConnections);
		}

		public void Dispose()
		{
			// The parameterless Dispose also kills open connections.
			Dispose(true);
		}

		public void Start()
		{
			_tcpListener.Start();
		}

		private void Listener_OnConnectionOpen(ICommunication octetCommunication)
		{
			var websocketConnection = new WebsocketServerConnection(octetCommunication, "Service Listener");
			websocketConnection.Start();
			var liveApp = _liveAppHandler.CreateLiveApp(websocketConnection);
			// When the handler creates no app, the underlying communication is disposed, which
			// ends that connection.
			if (liveApp == null){
				octetCommunication.Dispose();
			}
		}
	}
}
