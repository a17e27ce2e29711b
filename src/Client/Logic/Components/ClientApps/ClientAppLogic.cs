/*
 * Wires the client app feature to the action center. One ClientAppStore is created and shared by
 * two collaborators: a ClientAppSynchronizer that fills it from app sources and entitlement
 * tokens, and an AppInteractionHandler that acts on app presses and cancels. Action center events
 * reach these two for as long as the object lives, and Dispose detaches them. Process is meant to
 * be called repeatedly; each call hands the non-null sources to the synchronizer and then lets the
 * interaction handler catch up with the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.ClientApps.Remedies;

namespace Shared.Client.Logic.Components.ClientApps
{
    public class ClientAppLogic : IDisposable
    {
        private readonly IClientAppSourcesProvider _appSourcesProvider;
        private readonly ActionCenter _actionCenter;
        private readonly ClientAppSynchronizer _clientAppSynchronizer;
        private readonly AppInteractionHandler _appInteractionHandler;
        
        public ClientAppLogic(
            IClientAppSourcesProvider appSourcesProvider, 
            IUserActionInteractionProvider userActionInteractionProvider,
            ActionCenter actionCenter)
        {
            _appSourcesProvider = appSourcesProvider;
            _actionCenter = actionCenter;

            // The same store instance goes to both collaborators, so the apps the synchronizer
            // writes are the ones the interaction handler looks up.
            var clientAppStore = new ClientAppStore();
            _clientAppSynchronizer = new ClientAppSynchronizer(clientAppStore, _actionCenter);
            _appInteractionHandler = new AppInteractionHandler(
                clientAppStore, 
                userActionInteractionProvider, 
                actionCenter);
            
            // The handlers stay attached until Dispose is called; until then the action center
            // keeps this object reachable and keeps calling it.
            _actionCenter.OnAppTriggered += HandleOnAppTriggered;
            _actionCenter.OnAppCanceled += HandleOnAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated += HandleOnEntitlementTokenUpdated;
        }

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleOnAppTriggered;
            _actionCenter.OnAppCanceled -= HandleOnAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated -= HandleOnEntitlementTokenUpdated;
        }
        

        private void HandleOnAppTriggered(string id)
        {
            // Only InvalidDataException is caught, and it is logged together with the id; any
            // other exception from the handler propagates to whatever raised the event.
            try
            {
                _appInteractionHandler.HandleAppPressed(id);
            }
            catch (System.IO.InvalidDataException e)
            {
                Log.Error($"Could not parse incoming app interaction '{e.Message}' " +
                                 $"and id '{id}'");
            }
        }

        private void HandleOnAppCanceled()
        {
            _appInteractionHandler.HandleAppCanceled();
        }
        
        private void HandleOnEntitlementTokenUpdated()
        {
            ParseEntitlementToken(_actionCenter.EntitlementTokens);
        }

        public void ParseEntitlementToken(
            IEnumerable<LiveEntitlementsInfo> entitlementTokens)
        {
            _clientAppSynchronizer.StoreInitialList(entitlementTokens);
        }
        
        /// <summary>
        /// Synchronization runs before SynchronizeInteractions, so the interaction handler works
        /// against the store as it was just updated in the same call. The Where that drops null
        /// providers is lazy and is evaluated when the synchronizer materializes it.
        /// </summary>
        public void Process()
        {
            var appSources = _appSourcesProvider.ClientAppSourceProviders
                .Where(provider => provider != null);
            
            _clientAppSynchronizer.SynchronizeApps(appSources);
            
            _appInteractionHandler.SynchronizeInteractions();
        }

    }
}
