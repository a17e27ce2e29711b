/*
 * Shows a plain message to the user and completes once it is acknowledged; the contract carries
 * only the message text, and a response from the interface simply submits the action.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : UserAction<LiveDisplayMessageActionContract>
    {
        public DisplayMessageAction(string message) : base(message, "")
        {
        }

        /// <summary>
        /// Ok has no body; the action is completed through SubmitResponse instead.
        /// </summary>
        public void Ok()
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        protected override void SubmitResponse(LiveDisplayMessageActionContract contract)
        {
            Log.Trace("[FeedTask: displayMessage]");
            Submit();
        }

        protected override LiveDisplayMessageActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: displayMessageAction]");
            return new LiveDisplayMessageActionContract(Message);
        }
    }
}
