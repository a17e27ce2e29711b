/*
 * Runs the pre-ready phase of a connection. A JSON-RPC worker routes the client's ready call back
 * to CreateLiveApp, which builds the app through the factory and completes the ready task with it.
 * A disconnect before that fails the task.
 */
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.Interfaces;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Communication.JsonRpc;

namespace Shared.Client.App.Connection.ReadyCommunication
{
    public class LiveAppCreationCommunication
    {
        private readonly LiveAppFactory _appFactory;
        private readonly bool _isMainConnection;
        private readonly JsonRpcWorker _readyRpc;
        private readonly TaskCompletionSource<ILiveApp> _readyTaskSource;

        public LiveAppCreationCommunication(LiveAppFactory appFactory, ITextMessageCommunication communication, bool isMainConnection)
        {
            _appFactory = appFactory;
            _isMainConnection = isMainConnection;
            var liveAppCreationRpcService = new LiveAppCreationRpcService(this);
            // The worker is later handed to the created app, so one connection serves both phases.
            _readyRpc = new JsonRpcWorker(liveAppCreationRpcService, communication, "UI Ready worker", isMainConnection);
            _readyTaskSource = new TaskCompletionSource<ILiveApp>();
            // TrySetException does nothing if the task is already complete, so a disconnect after
            // ready does not throw.
            _readyRpc.OnDisconnected += () => _readyTaskSource.TrySetException(new IOException("Connection lost before ready."));
        }

        /// <summary>
        /// Starts listening. The returned task completes when CreateLiveApp runs after a ready
        /// call, and fails with an IOException when the connection is lost first.
        /// </summary>
        public Task<ILiveApp> CreateReadyTask()
        {
            _readyRpc.Start();

            return _readyTaskSource.Task;
        }

        public void CreateLiveApp(LiveAppType liveAppType, ReadyParams readyParams)
        {
            var app = _appFactory.Create(_readyRpc, _isMainConnection, liveAppType, readyParams);
            // The service is upgraded before the task completes, so awaiting code receives an app
            // that is already upgraded.
            app.UpgradeService();
            // SetResult throws if the task is already complete, for example after a second ready
            // call or after a disconnect has failed it.
            _readyTaskSource.SetResult(app);
        }
    }
}
