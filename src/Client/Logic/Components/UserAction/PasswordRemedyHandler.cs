/*
 * Handles password remedies in three forms: credentials, SAML and certificate. Consume creates a
 * provider handler for the remedy's provider, keeps the handler and its provider in fields, and
 * asks it for the enter-password action. Process dispatches by action type. Each path builds an
 * EnterPasswordInfo and calls ValidateEnterPassword, which either shows the success check or puts
 * the error back on the prompt. The fields hold one handler at a time; each Consume replaces it,
 * and cancel and SAML renewal clear it.
 */
using System.Security.Cryptography;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordRemedyHandler : UserActionLifeCycleHandler
    {
        private ProviderHandler _providerHandler;
        /// <summary>
        /// The provider outlives handler cleanup, so a SAML submission can build a fresh handler
        /// for the same provider.
        /// </summary>
        private IdentityProvider _provider;

        public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyEnterPassword blueprint)
            {

                var providerHandler = Logic.CreateProviderHandler(blueprint.RemedyProperties.ProviderId);
                // Without a handler the remedy is dropped silently, and no action is requested.
                if (providerHandler == null)
                {
                    return;
                }

                _providerHandler = providerHandler;
                _provider = providerHandler.Provider;

                var enterPasswordAction =
                    providerHandler.CreateEnterPasswordAction(blueprint.Message, blueprint.RemedyProperties);

                RequestAction(enterPasswordAction, blueprint.ActionIdentifier, props);

                // Attached after RequestAction. Delegates run in subscription order, so this
                // cleanup runs after the base class's cancel handling.
                enterPasswordAction.OnCancel += CleanUpProviderHandler;
            }
        }

        private void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private void HandleEnterPasswordSamlResult(EnterPasswordSamlAction action)
        {
            // The old handler is cleaned up before a new one is built from the saved provider, so
            // only one handler is held during renewal.
            CleanUpProviderHandler();
            _providerHandler = Logic.CreateProviderHandlerFromProvider(_provider);
            var callbackDone = false;

            try
            {
                // An ErrorMessageException from renewal stores its UI error, and the prompt is
                // refreshed below.
                _providerHandler?.RenewToken(0, () =>
                {
                    callbackDone = true;
                    var provider = _providerHandler?.Provider as SamlProvider;
                    // Without a SAML token there is nothing to validate, so the prompt returns
                    // with an internal error.
                    if (provider?.Token == null)
                    {
                        CleanUpProviderHandler();
                        action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                        Logic.RequestNewInput(action);
                        return;
                    }

                    var saml = EnterPasswordInfo.Saml(action.RemedyProperties, provider.Token);
                    CleanUpProviderHandler();
                    // The prompt is shown as busy before validation. Validation then replaces it
                    // with the success check or an error.
                    Logic.RequestNewInput(action, true);
                    ValidateEnterPassword(action, saml);
                }, false);
            }
            catch (ErrorMessageException errorMessageException)
            {
                Log.Warn($"SAML token renewal failed '{errorMessageException.Message}'");
                action.ErrorMessage = errorMessageException.UiError.IfGlobalOtherwiseLocalError();
            }
            // Skipped when the callback already ran and updated the prompt.
            if (!callbackDone)
            {
                Logic.RequestNewInput(action);
            }
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            var enterPasswordInfo =
                EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);

            ValidateEnterPassword(credentialsAction, enterPasswordInfo);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificateAction)
        {
            try
            {
                // Signing errors show the exception's message, and the prompt stays open for
                // another attempt.
                var signedData = certificateAction.CreateSignedDataFunction.Invoke();
                var enterPasswordInfo =
                    EnterPasswordInfo.Certificate(certificateAction.RemedyProperties, signedData);

                ValidateEnterPassword(certificateAction, enterPasswordInfo);
            }
            catch (CryptographicException e)
            {
                certificateAction.ErrorMessage = new ErrorMessage(e.Message);
                Logic.RequestNewInput(certificateAction);
            }
        }

        /// <summary>
        /// Shared final step for all three forms. On success, the timed success check removes the
        /// action. On failure, the returned error is shown and the prompt is requested again.
        /// </summary>
        private void ValidateEnterPassword(IUserAction enterPasswordAction,
            EnterPasswordInfo enterPasswordInfo)
        {
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
                return;
            }

            enterPasswordAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(enterPasswordAction);
        }

        public override void Process(IUserAction action)
        {
            // The checks are independent ifs; any other action type passes through untouched.
            if (action is EnterPasswordCredentialsAction credentialsAction)
            {
                HandleEnterPasswordCredentialResult(credentialsAction);
            }

            if (action is EnterPasswordSamlAction samlAction)
            {
                HandleEnterPasswordSamlResult(samlAction);
            }

            if (action is EnterPasswordCertificateAction certificateAction)
            {
                HandleEnterPasswordCertificateResult(certificateAction);
            }
        }
    }
}
