/*
 * Warns that the password is expiring. The expiration timestamp is kept as the string it was given
 * and passed with the message to the contract unchanged; a response from the interface only
 * submits the action.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class PasswordExpirationAction : UserAction<LivePasswordExpirationActionContract>
    {
        public string ExpirationTimestamp { get; }

        /// <summary>
        /// The timestamp is stored as received, with no parsing or validation at this point.
        /// </summary>
        public PasswordExpirationAction(string message, string expirationTimestamp) : base(message, "")
        {
            ExpirationTimestamp = expirationTimestamp;
        }


        public override string ToString()
        {
            return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
        }

        protected override void SubmitResponse(LivePasswordExpirationActionContract contract)
        {
            Log.Trace("[FeedTask: PasswordExpirationAction]");
            Submit();
        }

        protected override LivePasswordExpirationActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: PasswordExpirationAction]");
            return new LivePasswordExpirationActionContract(Message, ExpirationTimestamp);
        }
    }
}
