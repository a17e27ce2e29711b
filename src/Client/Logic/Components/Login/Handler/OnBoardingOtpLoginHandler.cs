/*
 * Handles on-boarding with a typed one-time code. DefaultActionData builds the prompt,
 * substituting placeholders in a custom controller message using the seed, and lets the seed fill
 * its own fields. HandleInput validates the code with the controller and, on success, fetches the
 * entitlement token and finishes with LoggingIn. Validation errors keep the user on the page,
 * while a precondition failure or a token error returns to provider selection. Cancel discards the
 * provider's token and returns to the previous state.
 */
using System.ComponentModel.DataAnnotations;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Client.Logic.Components.Controller.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;
        private readonly LoginState _previousState;
        /// <summary>
        /// Set by HandleCancel; HandleInput passes this field by reference into
        /// ValidateOnBoardingOtp.
        /// </summary>
        private bool _cancelled;

        public OnBoardingOtpLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi, LoginData loginData, IdentityProvider provider, LoginState previousState) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // always show the OnBoardingOtp page
            return false;
        }

        protected override string AutoLoginText(OnBoardingOtpAction action)
        {
            return DisplayMessages.AutoLoginOnboardingStatusMessage;
        }

        /// <summary>
        /// Together with the base reset of ErrorMessage, this clears all three error fields before
        /// each Process.
        /// </summary>
        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.PinErrorMessage = null;
            action.ExtraErrorMessage = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            
            var defaultOnBoardingMessage = DisplayMessages.DefaultOnBoardingOtpMessage;
            // A null or empty custom message keeps the default text.
            if(!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                defaultOnBoardingMessage = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
            }
            action.Message = defaultOnBoardingMessage;
            
            action.IdentityProviderName = _provider?.DisplayName;

            // Skipped when there is no seed.
            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // A missing code is sent as an empty string.
            if (action.Otp == null)
            {
                action.Otp = "";
            }

            try
            {
                LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, action.Otp, ref _cancelled);
                // Token errors are caught here so they return to provider selection; otherwise the
                // outer catch would treat them as a bad code and prompt again.
                try
                {
                    LoginApi.RetrieveEntitlementToken(LoginData);
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException e)
                {
                    GoBackToLogin(e.UiError.GlobalError);
                }

            }
            catch (ErrorMessageException e)
            {
                // Controller-supplied errors map onto the page's global, code and extra error
                // fields.
                action.ErrorMessage = e.UiError.GlobalError;
                action.PinErrorMessage = e.UiError.LocalError;
                action.ExtraErrorMessage = e.UiError.ExtraMessage;
                RequestNewInput(action);
            }
            catch (HttpPreconditionFailedException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (RadiusReinitializeException e)
            {
                // The user is asked to re-enter the code and a new seed is requested; if that
                // request fails, the old seed stays and the error is ignored.
                action.PinErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = e.ExtraMessage;
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException)
                {
                }
                RequestNewInput(action);
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            // Set before finishing; it is the same flag HandleInput passes by reference to
            // validation.
            _cancelled = true;
            _provider?.DiscardToken();
            Finish(_previousState);
        }
    }
}
