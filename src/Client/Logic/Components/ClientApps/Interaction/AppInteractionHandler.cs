using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    /// <summary>
    /// A handler of client apps interactions
    /// </summary>
    public class AppInteractionHandler : IUserActionEndListener
    {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;
        private AppInteraction _existingAppInteraction;
        private bool _processNextInteraction;

        /// <summary>
        /// Initialize this instance.
        /// </summary>
        /// <param name="clientAppStore">The client app store for client apps info storage</param>
        /// <param name="userActionInteractionProvider">The provider for triggering user actions</param>
        /// <param name="appLauncher">The provider for launching the application</param>
        public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
        {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        /// <summary>
        /// Notification that an app was pressed in the list to be launched
        /// </summary>
        /// <param name="appId">The ID of the app that was pressed</param>
        public void HandleAppPressed(string appId)
        {
            if (_existingAppInteraction != null)
            {
                // The previous interaction ends before the id is checked, so an unknown id still
                // cancels it.
                DisposeAppInteraction(appId);
            }

            if (!_clientAppStore.StoredAppExists(appId))
            {
                // Here MissingIdException reaches the caller. In NextUserActionInteraction it is
                // only logged.
                throw new MissingIdException($"Could not retrieve stored client app with ID '{appId}'");
            }

            var clientAppStoreFetcher = new ClientAppStoreFetcher(appId, _clientAppStore);
            var app = clientAppStoreFetcher.GetClientApp();
            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, app.DisplayName);
            NextUserActionInteraction();
        }

        /// <summary>
        /// Handle when the user interaction was manually canceled
        /// </summary>
        public void HandleAppCanceled()
        {
            // _processNextInteraction is not reset here. A later SynchronizeInteractions call
            // finds no interaction, logs a warning and stops.
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        /// <summary>
        /// Continues to next interaction when interaction button is pressed.
        /// </summary>
        /// <remarks>
        /// If user interaction was pressed and we wait for synchronization try again.
        /// </remarks>
        public void SynchronizeInteractions()
        {
            // Finishing an action only sets the flag. The next step happens when this is called
            // afterwards.
            if (!_processNextInteraction)
            {
                return;
            }

            _processNextInteraction = false;
            NextUserActionInteraction();
        }

        /// <summary>
        /// Process the next user interaction in the app.
        /// </summary>
        private void NextUserActionInteraction()
        {
            if (_existingAppInteraction == null)
            {
                Log.Warn("AppShortcut is not available for interaction.");
                return;
            }

            try
            {
                if (_existingAppInteraction.InteractionsExists())
                {
                    _existingAppInteraction.PrepareNextInteraction(this);
                    // The interaction stays alive while the user completes the current action.
                    return;
                }
                AppInteractionFinished();
            }
            catch (MissingIdException exception)
            {
                Log.Warn($"Failed to prepare user interaction on app with message '{exception.Message}'");
            }

            // This runs after a MissingIdException or after AppInteractionFinished. In the second
            // case the interaction is already null, so only the flag is reset.
            DisposeAppInteraction();
        }

        /// <inheritdoc />
        public void UserActionFinished()
        {
            // This does not advance directly; SynchronizeInteractions picks it up.
            _processNextInteraction = true;
        }

        /// <summary>
        /// Finish the interaction on a client app by launching the app URI.
        /// </summary>
        private void AppInteractionFinished()
        {
            var uri = _existingAppInteraction.GetAppUri();

            // The blocked check runs only after every remedy has been offered.
            if (!_existingAppInteraction.InteractionBlocked())
            {
                //Application is not blocked and we can open.
                try
                {
                    this._appLauncher.Launch(uri);
                }
                catch (ErrorMessageException exception)
                {
                    // Only ErrorMessageException is caught. Other exceptions from the launcher
                    // reach the caller.
                    Log.Error($"App {uri} crashed unexpectedly. {exception.Message}");
                }
            }
            else
            {
                Log.Warn($"AppShortcut URL was prevented from opening. {uri}");
            }

            DisposeAppInteraction();
        }

        /// <summary>
        /// Dispose and nullify the current app interaction.
        /// </summary>
        /// <param name="appId">The current app id, only used for debug</param>
        private void DisposeAppInteraction(string appId = null)
        {
            // The flag is reset so that a late SynchronizeInteractions does not act on the next
            // app's interaction.
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
