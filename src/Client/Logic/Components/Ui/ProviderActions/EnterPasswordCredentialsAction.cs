/*
 * Asks the user to re-enter a credentials password for a remedy step. The password reaches the
 * action either directly through SubmitPassword or from the interface contract via SubmitResponse,
 * and in both cases it is stored before Submit runs. The outgoing contract carries only the
 * message and ShowSuccessfulCheck, never the password.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction<LiveEnterPasswordCredentialsActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        /// <summary>
        /// remedyProperties must not be null, because its DisplayName is read in the base
        /// constructor call.
        /// </summary>
        public EnterPasswordCredentialsAction(string message, RemedyProperties remedyProperties) : base(message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
        }

        public void SubmitPassword(string password)
        {
            Password = password;
            Submit();
        }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {Password}";
        }

        protected override void SubmitResponse(LiveEnterPasswordCredentialsActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordCredentialAction]");
            SubmitPassword(contract.Password);
        }

        protected override LiveEnterPasswordCredentialsActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: enterPasswordCredential]");
            return new LiveEnterPasswordCredentialsActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
