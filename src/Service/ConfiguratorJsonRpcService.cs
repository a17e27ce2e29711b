/*
 * Serves a connection's configuration requests: reading, removing and sending configuration,
 * reloading, status and error reports. Parsing and storage go through the shared ConfigureParser.
 * Every request that changes configuration ends in ReloadService, which reloads through the config
 * handler and then calls the subclass's Logout. Subclasses supply status, error handling and what
 * logout means.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService : IJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;
        
        /// <summary>
        /// Passed to GetConfig on every get_config call; false unless a subclass sets it.
        /// </summary>
        protected bool IgnoreAuthenticationParameters;

        protected abstract void Logout();

        public ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }
        
        public StoredConfigurationContract get_config()
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }
        
        public abstract StatusContract get_status();

        public GenericContract remove_config()
        {
            Log.Info("Received request to remove config");
            var result = _configureParser.RemoveConfig();
            ReloadService();
            return result;
        }

        public ConfigurationResponseContract send_config(JContainer configurationObject)
        {
            Log.Info("Received requested configuration");

            var controllerConfiguration = Serializer.ToTypeFromObject<ConfigurationContract>(configurationObject);
            var results = _configureParser.ParseConfigureParams(controllerConfiguration);

            ReloadService();

            // Success is true if at least one result succeeded; an empty result list gives false.
            return new ConfigurationResponseContract
            {
                Success = results.Any(result => result.Success),
                Results = results
            };
        }
        
        public GenericContract request_reload()
        {
            Log.Info("Received reload request");
            ReloadService();
            return new GenericContract{Success = true};
        }

        public abstract void on_error(long code, string message);
        
        /// <summary>
        /// Called by remove_config, send_config and request_reload after their own work, so each of
        /// them reloads even when the removal or parse reported failure.
        /// </summary>
        private void ReloadService()
        {
            _configHandler.Reload();

            // Logout after reloading config
            Logout();
        }
    }
}
