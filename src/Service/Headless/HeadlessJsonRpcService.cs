/*
 * The headless variant of the configurator service, where ServiceUiHandler is both the config
 * handler reloaded by the base class and the source of status.
 */
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Headless
{
    internal class HeadlessJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }

        protected override void Logout()
        {
            // Passes through RequestLogout, which does nothing while a connection change or a
            // sign-in is already running.
            _serviceUiHandler.RequestLogout();
        }
        
        public override StatusContract get_status()
        {
            Log.Info("Received status request");
            // Errors come back null while a new config waits to be applied, so a client doesn't
            // see errors from the previous settings.
            return new StatusContract
            {
                Status = _serviceUiHandler.GetConnectionStatus(),
                Errors = _serviceUiHandler.GetLastErrors()
            };
        }

        public override void on_error(long code, string message)
        {
            // Only the message is logged; the code is not used.
            Log.Error("Received unhandled error. " + message);
        }
    }
}
