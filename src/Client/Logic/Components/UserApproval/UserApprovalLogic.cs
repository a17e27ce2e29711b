/*
 * Shows a one-time approval prompt unless the settings already record approval. When the user
 * answers, the handler saves the flag and removes the prompt by its contract type. From then on,
 * calls return before creating a new action.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserApproval
{
    public class UserApprovalLogic : IUserApprovalLogic
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// The input handler reads this field rather than a local, so it uses the most recently
        /// created action.
        /// </summary>
        private UserApprovalAction _action;

        public UserApprovalLogic(IActionCenterProvider actionCenterProvider, ISettingsManager settingsManager)
        {
            _actionCenterProvider = actionCenterProvider;
            _settingsManager = settingsManager;
        }

        public void ShowUserApprovalIfNeeded()
        {
            if (_settingsManager.HasUserApproval)
            {
                return;
            }

            Log.Info("Asking for user approval");

            _action = new UserApprovalAction();
            _action.OnUserInput += () =>
            {
                Log.Info("Saving user approval");
                _settingsManager.HasUserApproval = true;
                _actionCenterProvider.RemoveRequestWithType(_action.CreateContract().Type);
            };

            _actionCenterProvider.RequestNewInput(_action);
        }
    }
}
