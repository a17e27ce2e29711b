/*
 * Carries a username and password login step between the interface and the login flow. Input
 * arrives three ways: a caller invokes Submit directly, SubmitResponse replays a contract returned
 * by the interface, or ServiceResponse pulls stored credentials from the configurator manager. All
 * three store the values and then call SubmitWithLinks from LoginAction. CreateLoginContract later
 * copies the stored values back into a contract, adding the credentials error text only when one
 * is set.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction<LiveCredentialProviderContract>
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public bool CredentialStorageAvailable { get; set; }

        public ErrorMessage CredentialsErrorMessage { get; set; }

        /// <summary>
        /// Stores every value first, so the state is in place before SubmitWithLinks starts
        /// processing; credentialStorageAvailable is true when a caller leaves it out.
        /// </summary>
        public void Submit(string username, string password, bool rememberMe, bool gotoControllerUrl = false, bool gotoProvider = false, bool credentialStorageAvailable = true)
        {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            CredentialStorageAvailable = credentialStorageAvailable;
            SubmitWithLinks(gotoControllerUrl, gotoProvider);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Puts the general ErrorMessage from the base and the credentials-specific one into
            // one list through CreateErrorMessagesList.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, CredentialsErrorMessage);
        }

        protected override void SubmitResponse(LiveCredentialProviderContract contract)
        {
            Log.Trace("[FeedTask: credentialsAction]");
            // Only the username and the remember-me flag reach the log; the password is written as
            // a fixed mask.
            Log.Debug($"username '{contract.Username}', password '*****', rememberMe '{contract.RememberMe}'");
            Submit(contract.Username, contract.Password, contract.RememberMe, contract.GotoControllerUrl, contract.GotoProvider);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            // Stored credentials are always submitted with remember-me set and with both
            // navigation flags left false.
            Submit(credentials.Username, credentials.Password, true);
        }

        protected override LiveCredentialProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: credentialLoginAction]");
            // The credentials error text is copied only when ErrorMessage.HasError reports one;
            // otherwise the contract field is null.
            return new LiveCredentialProviderContract
            {
                Username = Username,
                Password = Password,
                RememberMe = RememberMe,
                CredentialStorageAvailable = CredentialStorageAvailable,
                CredentialsErrorMessage = ErrorMessage.HasError(CredentialsErrorMessage) ? CredentialsErrorMessage.Message : null
            };
        }
    }
}
