using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// First login step: the name the user is known by on this device.
    /// </summary>
    public class SetDisplayNameAction : LoginAction<LiveSetDisplayNameContract>
    {
        public string DisplayName { get; set; }

        /// <summary>
        /// Whether the next steps may sign in on their own after this one.
        /// </summary>
        public bool TryAutoLogin { get; set; } = true;

        protected override void SubmitResponse(LiveSetDisplayNameContract contract)
        {
            Log.Trace("[FeedTask: setDisplayNameAction]");
            DisplayName = contract.DisplayName;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveSetDisplayNameContract CreateLoginContract()
        {
            Log.Debug("[Contract: setDisplayNameAction]");
            return new LiveSetDisplayNameContract
            {
                DisplayName = DisplayName
            };
        }
    }
}
