/*
 * Offers to renew a SAML token, sending its name, TimeLeft and ShowSuccessfulCheck in the
 * contract; any response from the interface submits the action without reading the contract.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewSamlTokenAction : RenewUserAction<LiveRenewSamlActionContract>
    {
        public RenewSamlTokenAction(string name, int timeLeft) : base(name, timeLeft)
        {
        }

        /// <summary>
        /// Only the name appears in the text; TimeLeft is left out.
        /// </summary>
        public override string ToString()
        {
            return "Name: " + Name;
        }

        protected override void SubmitResponse(LiveRenewSamlActionContract contract)
        {
            Log.Trace("[FeedTask: renewSamlTokenAction]");
            Submit();
        }

        protected override LiveRenewSamlActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: renewSaml]");
            return new LiveRenewSamlActionContract(Name, TimeLeft, ShowSuccessfulCheck);
        }
    }
}
