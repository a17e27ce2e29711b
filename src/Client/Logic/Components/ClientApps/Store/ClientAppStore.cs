/*
 * Keeps the apps of every source, keyed by source id, each wrapped with the connection flag that
 * source had at its last update. Writers replace or drop whole source entries under a single lock,
 * and lookups search across all sources by app id. The synchronizer writes through Update and
 * RemoveUnusedSources, while readers use TryGetStoredApp or take the dictionary itself.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store
{

    public class ClientAppStore
    {
        private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;
        private readonly object _storeLock = new object();

        public ClientAppStore()
        {
            _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
        }

        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps()
        {
            // Returns the store's own dictionary, not a snapshot; the lock covers only the
            // handoff, so later updates to the store show up in what the caller holds.
            lock (_storeLock)
            {
                return _storedSourceClientApps;
            }
        }

        public bool TryGetStoredApp(string appId, out StoredClientApp foundStoredClientApp)
        {
            lock (_storeLock)
            {
                // The first app with a matching id wins; if two sources hold the same id, which
                // one is found depends on the dictionary's enumeration order.
                foreach (var clientApps in _storedSourceClientApps.Values)
                {
                    foreach (var clientApp in clientApps)
                    {
                        if (clientApp.ClientApp.Id != appId) continue;

                        foundStoredClientApp = clientApp;
                        return true;
                    }
                }

                // Callers must check the return value; on failure the out value is a default
                // StoredClientApp with null fields.
                foundStoredClientApp = default;
                return false;
            }
        }

        public bool StoredAppExists(string appId)
        {
            return TryGetStoredApp(appId, out _);
        }

        public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable)
        {
            lock (_storeLock)
            {
                // ToList copies the input immediately, but Select is lazy, so new StoredClientApp
                // values are created each time the stored sequence is enumerated, all carrying
                // this call's sourceConnected.
                var convertedCollection = clientAppsEnumerable
                    .ToList()
                    .Select(app => new StoredClientApp(sourceConnected, app));

                // The old entry for the source is removed and the new one added, so its whole app
                // list is replaced rather than merged.
                if (_storedSourceClientApps.ContainsKey(storeId))
                {
                    _storedSourceClientApps.TryRemove(storeId, out _);
                }
                _storedSourceClientApps.TryAdd(storeId, convertedCollection); 
            }
        }

        public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable)
        {
            lock (_storeLock)
            {
                var existingIds = existingIdsEnumerable.ToList();
                
                var obsoleteKeys = new List<string>();
                foreach (var storedSource in _storedSourceClientApps)
                {
                    // Keys are collected first and removed afterwards; an empty id list removes
                    // every source.
                    if (existingIds.Contains(storedSource.Key)) continue;
                    
                    obsoleteKeys.Add(storedSource.Key);
                }

                foreach (var obsoleteKey in obsoleteKeys)
                {
                    _storedSourceClientApps.TryRemove(obsoleteKey, out _);
                }
            }
        }
        
        public void Clean()
        {
            lock (_storeLock)
            {
                _storedSourceClientApps.Clear();
            }
        }
    }
}
