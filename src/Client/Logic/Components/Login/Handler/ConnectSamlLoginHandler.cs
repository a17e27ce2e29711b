/*
 * Runs the SAML step of logging in. The login is first tried directly against the controller. An
 * HTTP See Other response starts a provider handler, which calls HandleSamlHandlerInput when the
 * provider completes. Across repeated HandleInput calls the step is tracked by two flags:
 * action.LoginInProgress, meaning the provider login is running, and _tryProviderLogin, meaning
 * the provider callback has fired and the controller login should be tried again. CleanUp and
 * CleanProviderHandler dispose of the provider handler so that a new attempt starts fresh.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<SamlLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;
        private ProviderHandler _providerHandler;
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            LoginData loginData, SamlProvider provider) : base(actionCenter, controllerLoginApi, loginData,
            new SamlAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override void DefaultActionData(SamlLoginAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider?.DisplayName;
        }

        /// <summary>
        /// Resets all state for an attempt: the provider handler and the callback flag.
        /// </summary>
        protected override void CleanUp()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // SAML needs an interactive provider login, so this step never logs in automatically.
            return false;
        }

        protected override string AutoLoginText(SamlLoginAction action)
        {
            return DisplayMessages.AutoLoginSamlStatusMessage;
        }

        protected override void RemoveErrorMessages(SamlLoginAction action)
        {
        }

        protected override void HandleInput(SamlLoginAction action)
        {
            // A new submit while the provider login runs, with no callback yet, restarts the
            // provider through Retry instead of creating a second handler.
            if (action.LoginInProgress && !_tryProviderLogin)
            {
                action.LoginInProgress = false;
                RequestNewInput(action, false);
                ((SamlHandler)_providerHandler).Retry(_provider);
                return;
            }
            // Because && evaluates left to right, ValidateLogin runs on every pass that gets here,
            // including the pass after the provider callback. That pass therefore tries the
            // controller login again first.
            if (!ValidateLogin(action) && !_tryProviderLogin)
            {
                // LoginInProgress is set before the handler starts, so a submit or cancel during
                // the provider login takes the branches at the top of HandleInput or HandleCancel.
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(ActionCenter, _provider);
                try
                {
                    _providerHandler.RenewToken(0, () => HandleSamlHandlerInput(action), false);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML token failed '{e.Message}'");
                    // Here a global error is preferred, while ValidateLogin prefers a local one.
                    action.ErrorMessage = e.UiError.IfGlobalOtherwiseLocalError();
                }

                // Input is requested whether or not RenewToken threw. When the provider finishes,
                // the callback requests input again with processing.
                RequestNewInput(action, false);
                return;
            }
            // This point is reached when the callback flag is still set after the retry in the
            // condition above. The flags are reset and, if ValidateLogin left no error,
            // InternalError is shown. Both the handler and the provider are cleaned, so the next
            // submit starts again from the direct login.
            if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                _tryProviderLogin = false;
                if (!ErrorMessage.HasError(action.ErrorMessage))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
                CleanProviderHandler();
                _provider.CleanUp();
                RequestNewInput(action, false);
            }
        }

        /// <summary>
        /// Cancelling while the provider login runs only stops the provider handler and keeps the
        /// user on this step. Any other cancel returns to choosing an identity provider.
        /// </summary>
        protected override void HandleCancel(SamlLoginAction action)
        {
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action, false);
                return;
            }
            Finish(LoginState.IdentityProvider);
        }

        /// <summary>
        /// Called from the provider handler when it completes. It sets the flag that sends the next
        /// HandleInput to retry the controller login, and RequireProcessing asks for that pass.
        /// </summary>
        private void HandleSamlHandlerInput(SamlLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true only after Finish has been called for LoggingIn or OnBoardingOtp. See Other
        /// returns false with no error message, which HandleInput treats as the cue to log in
        /// through the identity provider. Other failures put an error on the action, preferring the
        /// local one.
        /// </summary>
        private bool ValidateLogin(SamlLoginAction action)
        {
            UiError uiError;
            try
            {
                Login();
                StoreLoginDetails();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException onBoardingError)
                {
                    uiError = onBoardingError.UiError;
                }
            }
            catch (ErrorMessageException e)
            {
                uiError = e.UiError;
            }

            action.ErrorMessage = uiError.IfLocalOtherwiseGlobalError();

            return false;
        }
    }
}
