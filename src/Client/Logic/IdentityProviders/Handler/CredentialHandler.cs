/*
 * Handles password renewal for a credential provider. RenewToken posts a RenewCredentialsAction,
 * and on user input rebuilds the provider's Credentials from the existing username and the newly
 * entered password before calling done. Errors reported afterwards are shown on the same action
 * with processing off, and CleanUp withdraws the action from the action center.
 */
using System;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class CredentialHandler : ProviderHandler
    {
        readonly IActionCenterProvider _actionCenter;
        /// <summary>
        /// Null until RenewToken posts an action with UI, and again after CleanUp.
        /// </summary>
        RenewCredentialsAction _renewAction;

        public CredentialHandler(CredentialProvider provider, IActionCenterProvider actionCenter) : base(provider)
        {
            _actionCenter = actionCenter;
        }

        public override void CleanUp()
        {
            _actionCenter.RemoveRequest(_renewAction, false);
            // Clearing the field makes later DisplayErrorMessage calls do nothing.
            _renewAction = null;
        }

        public override void RenewToken(int timeLeft, Action done, bool useUi = true)
        {
            // No UI or a provider of another type: done runs at once and the credentials are left
            // untouched.
            if (!useUi || !(Provider is CredentialProvider provider))
            {
                done();
                return;
            }
            
            _renewAction = new RenewCredentialsAction(Provider.Name, timeLeft);
            _renewAction.OnUserInput += () =>
            {
                _renewAction.ErrorMessage = null;
                _renewAction.Processing = true;
                _actionCenter.RequestNewInput(_renewAction);
                // The username is kept from the current credentials and only the password comes
                // from the action, so provider.Credentials must not be null at this point.
                var credentials = new Credentials(provider.Credentials.Username, _renewAction.Password);
                provider.Credentials = credentials;
                // done runs only after the new credentials are assigned to the provider.
                done();
            };
            _actionCenter.RequestNewInput(_renewAction);
        }

        public override void DisplayErrorMessage(ErrorMessage error)
        {
            if (_renewAction == null)
            {
                return;
            }
            _renewAction.ErrorMessage = error;
            _renewAction.Processing = false;
            _actionCenter.RequestNewInput(_renewAction);
        }

        public override IUserAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordCredentialsAction(message, remedyProperties);
        }
    }
}
