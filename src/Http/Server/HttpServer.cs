/*
 * Runs an HTTP server on top of a communication server: each opened connection is served on its
 * own task by an HttpServerConnection that passes requests to the shared executor. A lock-guarded
 * list tracks live connections so that Dispose can stop them after it shuts down the listener.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Http.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Http.Server
{
	public class HttpServer : IDisposable
	{
		private readonly IHttpExecutor _executor;
		private readonly ICommunicationServer _server;
	    readonly List<HttpServerConnection> _connections = new List<HttpServerConnection>();

		public HttpServer(ICommunicationServer server, IHttpExecutor executor)
		{
			_server = server;
			_executor = executor;
			server.OnConnectionOpen += Server_OnConnectionOpen;
		}

		public void Start()
		{
			_server.Start();
		}

		public void Dispose()
		{
			_server.Dispose();
			lock (_connections)
			{
				foreach (var connection in _connections)
				{
					connection.Dispose();
				}
			}
		}

		private void Server_OnConnectionOpen(ICommunication connection)
		{
			Task.Run(() =>
			{
				using (var serverConnection = new HttpServerConnection(connection, _executor))
				{
					Shared.Debug.Log.Info("A new HTTP connection has been opened to the client.");
					lock (_connections)
					{
						_connections.Add(serverConnection);
					}
					// Process keeps reading and answering until Dispose clears its running flag or
					// the stream fails, then disposes the stream; only after that is the
					// connection taken out of the list.
					serverConnection.Process();
					lock (_connections)
					{
						_connections.Remove(serverConnection);
					}
				}
			});
		}
	}
}
