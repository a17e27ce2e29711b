using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Owns the JSON-RPC link to the tunnel-driver service over a text channel from the factory.
    /// Incoming notifications go to the RPC service; requests and notifications go out through
    /// Request and Notify. A lost link sets the status back to Disconnected.
    /// </summary>
    public class TunDriverCommunication : IDisposable
    {
        private const int RequestTimeout = 30000;

        private readonly ITextCommunicationFactory _communicationFactory;
        private readonly object _lock = new object();
        private JsonRpcWorker _worker;

        public TunDriverRpcService Service { get; }

        public TunDriverCommunicationStatus Status { get; private set; } = TunDriverCommunicationStatus.Disconnected;

        public event OnCommunicationStatusChangedDelegate OnCommunicationStatusChanged;

        public TunDriverCommunication(TunDriverRpcService service, ITextCommunicationFactory communicationFactory)
        {
            Service = service;
            _communicationFactory = communicationFactory;
        }

        /// <summary>
        /// Opens the channel and starts the worker. Failures to open surface as IOException.
        /// </summary>
        public void Connect()
        {
            lock (_lock)
            {
                if (_worker != null)
                {
                    return;
                }

                ITextMessageCommunication communication;
                try
                {
                    communication = _communicationFactory.Create();
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    throw new IOException($"No channel to the TUN driver: {ex.Message}", ex);
                }

                if (communication == null)
                {
                    throw new IOException("No channel to the TUN driver.");
                }

                var worker = new JsonRpcWorker(Service, communication, "TunDriver", true);
                worker.OnDisconnected += () => HandleDisconnected(worker);
                _worker = worker;
                SetStatus(TunDriverCommunicationStatus.Connected);
                worker.Start();
            }
        }

        public void Close()
        {
            JsonRpcWorker worker;
            lock (_lock)
            {
                worker = _worker;
                if (worker == null)
                {
                    return;
                }

                _worker = null;
                SetStatus(TunDriverCommunicationStatus.Disconnected);
            }

            // Disposed outside the lock: the worker may report its disconnect while stopping.
            worker.Dispose();
        }

        public T Request<T>(string method, object parameters)
        {
            return GetWorker().RequestWithObject<T>(method, parameters, RequestTimeout);
        }

        public void Notify(string method, object parameters)
        {
            GetWorker().NotificationWithObject(method, parameters);
        }

        public void Dispose()
        {
            Close();
        }

        private JsonRpcWorker GetWorker()
        {
            lock (_lock)
            {
                if (_worker == null)
                {
                    throw new IOException("Not connected to the TUN driver.");
                }

                return _worker;
            }
        }

        private void HandleDisconnected(JsonRpcWorker worker)
        {
            lock (_lock)
            {
                // A worker that was already replaced or closed reports nothing.
                if (_worker != worker)
                {
                    return;
                }

                _worker = null;
                Log.Warn("Connection to the TUN driver lost.");
                SetStatus(TunDriverCommunicationStatus.Disconnected);
            }

            // This runs on the worker's own read thread, so the worker is disposed from another.
            Task.Run(worker.Dispose);
        }

        /// <summary>
        /// Called under the lock, so status events arrive in the order of the changes.
        /// </summary>
        private void SetStatus(TunDriverCommunicationStatus status)
        {
            if (Status == status)
            {
                return;
            }

            Status = status;
            OnCommunicationStatusChanged?.Invoke(status);
        }
    }
}
