/*
 * Shows a message of the day and completes when it is acknowledged; the contract holds only the
 * message, and any response from the interface submits the action.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction<LiveMotdActionContract>
    {
        public MessageOfTheDayAction(string message) : base(message, "")
        {
        }

        /// <summary>
        /// Ok has no body; completion comes from SubmitResponse.
        /// </summary>
        public void Ok()
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        protected override void SubmitResponse(LiveMotdActionContract contract)
        {
            Log.Trace("[FeedTask: messageOfTheDay]");
            Submit();
        }

        protected override LiveMotdActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: messageOfTheDayAction]");
            return new LiveMotdActionContract(Message);
        }
    }
}
