/*
 * Creates a fresh headless JSON-RPC service for each connection. Every service it makes shares the
 * same ConfigureParser and ServiceUiHandler, so stored config, last errors and connection status
 * are the same for all connected clients.
 */
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless
{
    public class HeadlessConnectionFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public IJsonRpcService CreateService()
        {
            return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
        }
    }
}
