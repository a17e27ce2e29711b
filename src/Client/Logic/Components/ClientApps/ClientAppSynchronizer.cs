/*
 * Builds the app shortcut list published through the action center from two inputs: live app lists
 * read from source providers into the shared ClientAppStore, and a base set of shortcuts parsed
 * from entitlement tokens. StoreInitialList only records the base set and sets a flag; the next
 * SynchronizeApps call sees the flag, syncs the sources and republishes. Publishing merges the
 * base set beneath the live apps, so entitlement shortcuts only fill site ids that the live apps
 * do not already cover.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.ClientApps
{

    public class ClientAppSynchronizer
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly ClientAppStore _clientAppStore;
        /// <summary>
        /// Set by a successful StoreInitialList and cleared by the next SynchronizeApps, so a new
        /// base list is published once even when no source has changed.
        /// </summary>
        private bool _initialListUpdated;
        private AppShortcutStore _baseShortcutStore;

        public ClientAppSynchronizer(
            ClientAppStore clientAppStore,
            IActionCenterProvider actionCenter)
        {
            _clientAppStore = clientAppStore;
            _actionCenter = actionCenter;
            _baseShortcutStore = new AppShortcutStore();
        }
        
        public void SynchronizeApps(IEnumerable<IClientAppSourceProvider> appSourcesEnumerable)
        {
            var appSources = appSourcesEnumerable
                .ToList();
            
            // Work is skipped only when no source reports a change and no new base list is
            // pending; either condition on its own triggers a full sync and republish.
            if (!appSources.Any(provider => provider.SourceChanged) && !_initialListUpdated) return;
            _initialListUpdated = false;
            
            SynchronizeSources(appSources);
            
            UpdateAppList();
        }

        private void SynchronizeSources(List<IClientAppSourceProvider> appSources)
        {
            // Stale sources are dropped using the ids of every current provider, changed or not,
            // so an unchanged provider keeps its stored apps.
            _clientAppStore.RemoveUnusedSources(appSources.Select(provider => provider.Id));
            
            foreach (var appSource in appSources)
            {
                if (appSource == null) continue;
                if (!appSource.SourceChanged) continue;

                var clientApps = appSource.ConsumeClientApps();
                // A null list means nothing was ever set for this source; any apps already stored
                // for it stay as they were.
                if (clientApps == null) continue;
                
                _clientAppStore.Update(appSource.Id, appSource.IsOnline, clientApps);
            }
        }


        public void StoreInitialList(IEnumerable<LiveEntitlementsInfo> entitlementTokens)
        {
            // On any parse failure the error is logged, the previous base store is kept, and no
            // republish is flagged.
            try
            {
                _baseShortcutStore = ParseEntitlementApps(entitlementTokens);

                _initialListUpdated = true;
            }
            catch (System.Exception e)
            {
                Log.Error($"Could not parse apps '{e.Message}'");
            }
        }
        
        private static AppShortcutStore ParseEntitlementApps(
            IEnumerable<LiveEntitlementsInfo> entitlementTokens)
        {
            var outputStore = new AppShortcutStore();
            var sites = entitlementTokens
                .Select(token => new SiteEntitlements(token.SiteName, token.Entitlements));
            
            foreach (var site in sites)
            {
                var shortcutList = new List<AppShortcut>();
                foreach (var action in site.Entitlements)
                {
                    var shortcut = action.AppShortcut;
                    // Entitlements without an app shortcut are skipped; every other entitlement
                    // becomes a shortcut named after its display name and marked unavailable.
                    if (shortcut == null) continue;

                    shortcutList.Add(new AppShortcut {
                        Name = action.DisplayName, 
                        IconColor = shortcut.ColorCode,
                        IsAvailable = false
                    });
                }
                
                // Add replaces an existing id, so if two tokens share a site name, the shortcuts
                // of the later token are the ones kept.
                outputStore.Add(site.SiteId, shortcutList);
            }

            return outputStore;
        }
        
        private void UpdateAppList()
        {
            // The live apps form the base of the published store; Merge then adds only those
            // entitlement sites whose ids are not already present.
            var available = AppShortcut.FromClientApps(_clientAppStore.GetStoredApps());
            available.Merge(_baseShortcutStore);
            
            _actionCenter.AppShortcutStore = available;
        }
    }
}
