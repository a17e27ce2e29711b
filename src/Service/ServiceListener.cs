/*
 * Accepts client connections and gives each one its own JSON-RPC worker. Start creates and starts
 * a communication server. Each opened connection is wrapped into a text-line message channel and
 * bound to a new service from the factory, so connections don't share service instances. Dispose
 * disposes only the server.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
        private ICommunicationServer _communicationServer;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
                               IJsonRpcServiceOnConnectionFactory serviceFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Dispose()
        {
            // Does nothing when Start was never called.
            _communicationServer?.Dispose();
        }

        /// <summary>
        /// The handler is attached before the server starts, so every connection is handled.
        /// </summary>
        public void Start()
        {
            _communicationServer =_communicationServerFactory.Create(false);
            _communicationServer.OnConnectionOpen += OnConnectionOpen;
            _communicationServer.Start();
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            var textCommunication = new TextLineStreamToMessageCommunication(communication);
            // A new service comes from the factory for this connection; the worker is not stored,
            // so nothing in this class stops it later.
            var jsonRpc = new JsonRpcWorker(_serviceFactory.CreateService(), textCommunication, "pipeCommunication", true);
            jsonRpc.Start();
        }
    }
}
