/*
 * Offers to renew credentials identified by name and time left. The new password arrives through
 * SubmitPassword, either directly or from the interface contract in SubmitResponse, and is stored
 * before Submit. The outgoing contract carries only the name, TimeLeft and ShowSuccessfulCheck.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCredentialsAction : RenewUserAction<LiveRenewCredentialsActionContract>
    {
        public RenewCredentialsAction(string name, int timeLeft) : base(name, timeLeft)
        {
        }

        /// <summary>
        /// Stays null until a password is submitted.
        /// </summary>
        public string Password { get; set; }

        public void SubmitPassword(string password)
        {
            Password = password;
            Submit();
        }

        protected override void SubmitResponse(LiveRenewCredentialsActionContract contract)
        {
            Log.Trace("[FeedTask: renewCredentialsAction]");
            SubmitPassword(contract.Password);
        }

        protected override LiveRenewCredentialsActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: renewCredentials]");
            return new LiveRenewCredentialsActionContract(Name, TimeLeft, ShowSuccessfulCheck);
        }
    }
}
