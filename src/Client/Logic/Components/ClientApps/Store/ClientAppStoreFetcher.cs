/*
 * Binds one app id to a ClientAppStore and looks the app up on demand. Each call searches the
 * store again, so the result reflects whatever the store holds at that moment. GetClientApp throws
 * MissingIdException when the id is absent, and ClientAppExists lets callers check first.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{
    public class ClientAppStoreFetcher
    {
        private readonly string _appId;
        private readonly ClientAppStore _clientAppStore;

        public ClientAppStoreFetcher(string appId, ClientAppStore clientAppStore)
        {
            _appId = appId;
            _clientAppStore = clientAppStore;
        }

        public ClientApp GetClientApp()
        {
            if (!_clientAppStore.TryGetStoredApp(_appId, out var clientApp))
            {
                throw new MissingIdException($"Could not retrieve stored client app with ID '{_appId}'");
            }

            return clientApp.ClientApp;
        }

        public bool ClientAppExists()
        {
            return _clientAppStore.StoredAppExists(_appId);
        }
    }
}
