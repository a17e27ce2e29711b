/*
 * Offers to renew a certificate, sending its name, the TimeLeft from RenewUserAction and
 * ShowSuccessfulCheck in the contract; a response from the interface submits the action without
 * reading any contract field.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCertificateAction : RenewUserAction<LiveRenewCertificateActionContract>
    {
        public RenewCertificateAction(string name, int timeLeft) : base(name, timeLeft)
        {
        }

        /// <summary>
        /// Only the name appears in the text, not TimeLeft.
        /// </summary>
        public override string ToString()
        {
            return "Name: " + Name;
        }

        protected override void SubmitResponse(LiveRenewCertificateActionContract contract)
        {
            Log.Trace("[FeedTask: RenewCertificate]");
            Submit();
        }

        protected override LiveRenewCertificateActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: RenewCertificate]");
            return new LiveRenewCertificateActionContract(Name, TimeLeft, ShowSuccessfulCheck);
        }
    }
}
