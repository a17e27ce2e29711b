/*
 * Accepts incoming UI connections, turns each into a live app after its ready handshake, and
 * tracks it until it disconnects. Only one connection at a time holds the main role. A flag
 * guarded by the connection list's lock hands out that role. The role is given back when the main
 * connection fails its handshake or later disconnects. Each accepted app gets a long-running
 * thread that waits for the disconnect and then removes the app; losing the main connection shuts
 * the service down when quitOnConnectionLost is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.Interfaces;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Connection.ReadyCommunication;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.App.Connection
{
	public class LiveAppHandler
	{
		private readonly LiveAppFactory _liveAppFactory;
		private readonly List<ILiveApp> _connections = new List<ILiveApp>();
		private readonly IActionCenterConsumer _actionCenter;
		private readonly bool _quitOnConnectionLost;
		private readonly bool _useLimitedRpc;
		/// <summary>
		/// True while no connection holds the main role; a connection claiming the role sets it to
		/// false.
		/// </summary>
		private bool _mainConnectionAvailable = true;

		public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc = false)
		{
			_actionCenter = actionCenter;
			_quitOnConnectionLost = quitOnConnectionLost;
			_useLimitedRpc = useLimitedRpc;

			_liveAppFactory = new LiveAppFactory(actionCenter, useLimitedRpc);
		}

		/// <summary>
		/// With killConnections false, connections that are still live are left running.
		/// </summary>
		public void Dispose(bool killConnections)
		{
			if (killConnections)
			{
				KillConnections();
			}
		}

		/// <summary>
		/// Disposes every tracked app under the list lock and then empties the list.
		/// </summary>
		private void KillConnections()
		{
			lock (_connections)
			{
				foreach (ILiveApp liveApp in _connections)
				{
					liveApp.Dispose();
				}
				_connections.Clear();
			}
		}

		public void Dispose()
		{
			KillConnections();
		}

		/// <summary>Can return null if the creation of the live app failed (e.g. the connection was lost).</summary>
		public IDisposable CreateLiveApp(ITextMessageCommunication communication)
		{
			bool isReallyMainConnection;
			lock (_connections)
			{
				// In limited RPC mode no connection becomes main. Example: the first connection
				// sees the flag true, claims the role and clears the flag; a second connection
				// arriving while the first is alive gets false.
				isReallyMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
				if (isReallyMainConnection)
				{
					_mainConnectionAvailable = false;
				}
			}

			Log.Debug($"New incoming connection is main? '{isReallyMainConnection}'");

			ILiveApp liveApp;
			try
			{
				liveApp = ReceiveReady(_liveAppFactory, communication, isReallyMainConnection);
			}
			catch (IOException)
			{
				// A connection lost before ready gives the main slot back for the next connection.
				if (isReallyMainConnection)
				{
					lock (_connections)
					{
						_mainConnectionAvailable = true;
					}
				}
				// Only IOException is handled here; any other exception from the handshake
				// propagates to the caller.
				return null;
			}

			StartLiveAppConnection(liveApp);
			return liveApp;
		}

		private static ILiveApp ReceiveReady(LiveAppFactory appFactory, ITextMessageCommunication communication, bool isReallyMainConnection)
		{
			var communicationFormat = new LiveAppCreationCommunication(appFactory, communication, isReallyMainConnection);
			try
			{
				// GetResult rethrows the IOException of a lost connection bare, not wrapped in an
				// AggregateException.
				return communicationFormat.CreateReadyTask().GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				Log.Warn($"Failed to receive ready signal '{e.Message}'");
				throw;
			}
		}

		private void StartLiveAppConnection(ILiveApp liveApp)
		{
			lock (_connections)
			{
				_connections.Add(liveApp);
			}

			// The app is added to the list before its worker starts, so a quick disconnect finds
			// it there to remove.
			StartConnectionWorker(liveApp);
			Log.Info("UI has connected to service.");
		}

		private void StartConnectionWorker(ILiveApp liveApp)
		{
			// Ready is signalled on the calling thread before the wait thread starts.
			liveApp.Ready();

			LongThread.Run(() =>
			{
				Log.Debug("UI connection has started");

				liveApp.WaitDisconnect();

				Log.Info("UI connection has disconnected.");

				lock (_connections)
				{
					// Runs under the list lock, so the list and the main flag change together with
					// the checks in CreateLiveApp.
					TearDownLiveApp(liveApp);
				}
			}, "Live App Connection");
		}

		private void TearDownLiveApp(ILiveApp liveApp)
		{
			_connections.Remove(liveApp);

			// Only the main connection frees the main slot, may shut the service down and is
			// disposed here.
			if (!liveApp.IsMainConnection)
			{
				return;
			}

			Log.Debug("Removing main connection");

			_mainConnectionAvailable = true;

			if (_quitOnConnectionLost)
			{
				Log.Info("Shutting down the service because the UI connection is lost.");
				liveApp.Shutdown();
			}
			liveApp.Dispose();
		}
	}
}
