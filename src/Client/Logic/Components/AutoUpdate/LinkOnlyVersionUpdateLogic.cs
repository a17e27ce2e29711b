using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Manages the logic of version updates by only providing a link to the user
    /// </summary>
    public class LinkOnlyVersionUpdateLogic : IVersionUpdateLogic
    {
        // Action center request
        private readonly IActionCenterProvider _actionCenter;
        private bool _pendingUpdate;
        private string _url;
        private NewClientUpdateAction _action;

        /// <summary>
        /// Creates a new <see cref="LinkOnlyVersionUpdateLogic"/> instance.
        /// </summary>
        public LinkOnlyVersionUpdateLogic(IActionCenterProvider actionCenter)
        {
            _actionCenter = actionCenter;
        }

        private void RemoveOldActionIfExists()
        {
            if (_action == null)
            {
                return;
            }

            // The previous link action is removed silently before the new one replaces it.
            _actionCenter.RemoveRequest(_action, true);
        }

        /// <summary>
        /// Trigger a new version update for the client to self update with
        /// </summary>
        /// <param name="url">The url to the version update download</param>
        /// <returns><code>True</code> if the download was triggered successfully</returns>
        public bool TriggerVersionUpdate(string url)
        {
            _url = url;

            // Nothing in this class clears the flag, so once triggered it stays true.
            _pendingUpdate = true;

            RemoveOldActionIfExists();

            var action = new NewClientUpdateAction
            {
                UpdateState = "show-link",
                UpdateLink = url
            };

            // A user cancel removes the action non-silently, but _pendingUpdate stays true.
            action.OnCancel += () => { _actionCenter.RemoveRequest(action, false); };

            _actionCenter.RequestNewInput(action);

            _actionCenter.HasPendingVersionUpdate = _pendingUpdate;
            _action = action;

            return true;
        }

        /// <summary>
        /// Check if a version update is pending
        /// </summary>
        /// <returns>True if a version update is pending</returns>
        public bool HasPendingVersionUpdate()
        {
            return _pendingUpdate;
        }

        /// <inheritdoc />
        public void ConfirmVersionUpdate()
        {
            // This shows the link again for the last url. The url is null if nothing was triggered
            // before.
            TriggerVersionUpdate(_url);
        }

        /// <inheritdoc />
        public bool StartUpdating()
        {
            // This logic never installs anything itself; the user follows the link.
            return false;
        }
    }
}
