/*
 * Runs the display name step, which comes before the controller URL. A stored display name allows
 * auto-login, with no status text. A submitted name is validated, then saved to both the profile
 * and the settings manager. The step then finishes in ControllerUrl, passing on the action's
 * TryAutoLogin flag. StateToFixPrerequisites points back to this step.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profiling;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class DisplayNameLoginHandler : LoginHandler<SetDisplayNameAction>
    {
        private readonly ISettingsManager _settingsManager;

        public override LoginState StateToFixPrerequisites
        {
            get { return LoginState.DisplayName; }
        }

        public DisplayNameLoginHandler(IActionCenterProvider actionCenter, ISettingsManager settingsManager) : base(actionCenter)
        {
            _settingsManager = settingsManager;
        }

        protected override void DefaultActionData(SetDisplayNameAction action)
        {
            action.DisplayName = _settingsManager.DisplayName;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return !string.IsNullOrEmpty(_settingsManager.DisplayName);
        }

        protected override string AutoLoginText(SetDisplayNameAction action)
        {
            return "";
        }

        protected override void HandleInput(SetDisplayNameAction action)
        {
            // Validation returns a normalized name, and only that value is stored. An invalid name
            // shows the validator's message and asks for input again.
            if (!DisplayNameValidation.Validate(action.DisplayName, out var validDisplayName, out var errorMessage))
            {
                action.ErrorMessage = errorMessage;
                RequestNewInput(action, false);
                return;
            }
            StoreDisplayName(validDisplayName);
            // TryAutoLogin is passed on so the next step can decide whether to log in
            // automatically.
            Finish(new LoginHandlerResult(LoginState.ControllerUrl, null, action.TryAutoLogin));
        }

        private void StoreDisplayName(string displayName)
        {
            // The name is written to both the profile and the settings manager, so both sources
            // stay in step.
            ActionCenter.AppSettings.Profile.DisplayName = displayName;
            _settingsManager.DisplayName = displayName;
        }

        protected override void HandleCancel(SetDisplayNameAction action)
        {
            // Cancelling keeps the user on this step.
            Finish(LoginState.DisplayName);
        }

        protected override void RemoveErrorMessages(SetDisplayNameAction action)
        {
        }
    }
}
