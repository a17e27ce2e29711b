using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    /// <summary>
    /// This models an interaction on an interactive AppShortcut item in Favorites. An interactive AppShortcut has some kind of
    /// action associated with it that requires user interaction before it is launched.
    /// </summary>
    public class AppInteraction : IDisposable
    {
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly ClientAppStoreFetcher _clientAppStoreFetcher;

        /// <summary>
        /// Stores which client app remedies that have been used.
        /// </summary>
        private readonly Dictionary<string, bool> _usedRemedies;

        /// <summary>
        /// The app name to display in the action center for this app interaction.
        /// </summary>
        private readonly string _displayName;

        /// <summary>
        /// Initialize this instance.
        /// </summary>
        /// <param name="userActionInteractionProvider">The user action provider for sending the user actions to the UI</param>
        /// <param name="clientAppStoreFetcher">For fetching the client app</param>
        /// <param name="displayName">The app name to display in stead of the UI action title</param>
        public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
        {
            _userActionInteractionProvider = userActionInteractionProvider;
            _clientAppStoreFetcher = clientAppStoreFetcher;
            // Remedies are keyed by ActionIdentifier. Each app press builds a new instance, so
            // used remedies reset per press.
            _usedRemedies = new Dictionary<string, bool>();
            _displayName = displayName;
        }

        /// <summary>
        /// Clean up when finished
        /// </summary>
        public void Dispose()
        {
            // Only the provider's pending request is removed. The store is left untouched.
            _userActionInteractionProvider.TryRemoveExisting();
        }

        /// <summary>
        /// Get the URL to the application
        /// </summary>
        /// <returns>The URL</returns>
        public Uri GetAppUri()
        {
            // The app is read from the store on every call, so this returns the current url.
            return _clientAppStoreFetcher.GetClientApp().Data.Url;
        }

        /// <summary>
        /// Check if this interaction has any interactions pending.
        /// </summary>
        /// <returns>True if it has pending interactions</returns>
        public bool InteractionsExists()
        {
            return GetAvailableUserActions().Any();
        }

        /// <summary>
        /// Check if the interaction is blocked by Finish-failure.
        /// </summary>
        /// <returns>True if the app interaction is blocked.</returns>
        public bool InteractionBlocked()
        {
            var clientApp = _clientAppStoreFetcher.GetClientApp();

            // Blocked status always blocks. Remedy status blocks only if any remedy, active or
            // not, is a display-message type.
            if (clientApp.Status == ClientAppStatus.Blocked)
            {
                return true;
            }

            if (clientApp.Status == ClientAppStatus.Remedy)
            {
                if (clientApp.Remedies.Any(remedy => RemedyType.GetRemedyType(remedy).IsDisplayMessage()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prepare the next user interaction in the ClientAppInteraction
        /// </summary>
        /// <param name="userActionEndListener">The listener to notify when the user action has ended</param>
        public void PrepareNextInteraction(IUserActionEndListener userActionEndListener)
        {
            var availableUserActions = GetAvailableUserActions();
            // First throws InvalidOperationException when nothing is available, so
            // InteractionsExists must be checked first. The store is read again for this list.
            SetupUserActionAppInteraction(availableUserActions.First(), userActionEndListener);
        }

        /// <summary>
        /// Create the user action, send it to the provider and remember that it was made so that it
        /// can be avoided in the future
        /// </summary>
        /// <param name="clientAppRemedy">The clientAppRemedy to create the user action from</param>
        /// <param name="userActionEndListener">The listener to notify when the user action ends</param>
        private void SetupUserActionAppInteraction(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener)
        {
            var userAction = RemedyCreation.CreateConsumable(clientAppRemedy);
            _userActionInteractionProvider.CreateUserInteraction(userAction, userActionEndListener, new ConsumableProperties { ShowFullscreen = true, DisplayName = _displayName });
            // The remedy is marked only after the interaction is created. If CreateUserInteraction
            // throws, the remedy stays available.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
        }

        /// <summary>
        /// Get a list of available user action clientAppRemedies that haven't been used
        /// </summary>
        /// <returns>A list of the available clientAppRemedies</returns>
        private IEnumerable<ClientAppRemedy> GetAvailableUserActions()
        {
            // ToList takes a snapshot. Only active remedies that have not yet been used are
            // offered.
            return _clientAppStoreFetcher.GetClientApp().Remedies
                                        .Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier))
                                        .ToList();
        }
    }
}
