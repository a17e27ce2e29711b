/*
 * Asks the user to give a reason. The reason arrives either through SubmitReason or from the
 * interface contract in SubmitResponse and is stored before Submit. The outgoing contract holds
 * only the message and ShowSuccessfulCheck, so ClaimsSuffix and any earlier reason are not sent.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ReasonAction : UserAction<LiveReasonActionContract>
    {
        public string ClaimsSuffix { get; }

        public string Reason { get; set; }

        /// <summary>
        /// The parameters run claims suffix, then message, then source, and the last two go to the
        /// base.
        /// </summary>
        public ReasonAction(string claimsSuffix, string message, string source) : base(message, source)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public void SubmitReason(string reason)
        {
            Reason = reason;
            Submit();
        }

        public override string ToString()
        {
            return "ClaimsSuffix: " + ClaimsSuffix + ", Message: " + Message + ", Reason: " + Reason;
        }

        protected override void SubmitResponse(LiveReasonActionContract contract)
        {
            Log.Trace("[FeedTask: reasonAction]");
            SubmitReason(contract.Reason);
        }

        protected override LiveReasonActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: reasonAction]");
            return new LiveReasonActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
