/*
 * Handles an on-boarding OTP that is confirmed by a push instead of typed in. Filling in the
 * action starts a background validation call, and the UI is asked for new input until that call
 * ends. The UI side and the background task share one PushOtpTask through its Canceled and
 * HasResult flags. When the task ends without having been canceled, it sets HasResult and calls
 * RequireProcessing, and HandleInput then collects the outcome. Success fetches the entitlement
 * token and moves on to logging in. Errors are either shown on the action or send the user back to
 * provider selection.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;

        private readonly LoginState _previousState;
        
        /// <summary>
        /// The running background validation. It is null when none is running or after its result
        /// has been consumed.
        /// </summary>
        private PushOtpTask _pushTask;

        public OnBoardingOtpPushLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            IdentityProvider provider, LoginData loginData, LoginState previousState) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // push does not support auto login
            return false;
        }

        protected override string AutoLoginText(OnBoardingOtpAction action)
        {
            return DisplayMessages.AutoLoginOnboardingStatusMessage;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action) {}

        /// <summary>
        /// Marks any running push as canceled before dropping it. Without this, the task's finally
        /// block would still set HasResult and call RequireProcessing.
        /// </summary>
        protected override void CleanUp()
        {
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
            }
            _pushTask = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            // Strips the %RADIUS_MESSAGE% placeholder from the server message. The default push
            // text is used only when there is no message at all.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace("%RADIUS_MESSAGE%", string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.IdentityProviderName = _provider?.DisplayName;
            action.Push = true;
            action.WaitingPush = true;
            // Starting here sends the push as soon as the action is shown, without waiting for
            // user input.
            StartOtpTask();
        }

        private void StartOtpTask()
        {
            var pushTask = new PushOtpTask();

            pushTask.Task = Task.Run(() =>
            {
                try
                {
                    // Canceled is passed by reference to the field itself, so the call can observe
                    // the flag when CleanUp or HandleCancel sets it later.
                    LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, "push", ref pushTask.Canceled);
                }
                finally
                {
                    // The finally block runs on success and on failure, so an exception also
                    // counts as a result. The exception stays in the Task and comes out of Wait in
                    // HandleInput.
                    if (!pushTask.Canceled)
                    {
                        pushTask.HasResult = true;
                        RequireProcessing();
                    }
                }
            });

            _pushTask = pushTask;
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // No push is running, for example after a cancel, an error or a finished attempt. User
            // input therefore starts a new one.
            if (_pushTask == null)
            {
                StartOtpTask();

                action.WaitingPush = true;
                RequestNewInput(action);
                return;
            }

            // Still waiting: requesting input again keeps the action shown until RequireProcessing
            // triggers another pass.
            if (_pushTask != null && !_pushTask.HasResult)
            {
                RequestNewInput(action);
                return;
            }

            action.WaitingPush = false;
            try
            {
                // Wait rethrows any exception from the background call wrapped in an
                // AggregateException, which is handled below.
                _pushTask.Task.Wait();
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
            catch (AggregateException e)
            {
                // Handle rethrows, as a new AggregateException, only the inner exceptions for
                // which this returns false. Anything other than the two types below therefore
                // leaves HandleInput, and _pushTask is not cleared.
                e.Handle(ex =>
                {
                    if (ex is ErrorMessageException messageException)
                    {
                        // A validation error stays on the same action so the user can retry.
                        // Because _pushTask is cleared below, the next input starts a fresh push.
                        action.ErrorMessage = messageException.UiError.GlobalError;
                        action.PinErrorMessage = messageException.UiError.LocalError;
                        action.ExtraErrorMessage = messageException.UiError.ExtraMessage;
                        RequestNewInput(action);
                        return true;
                    }

                    // A failed precondition abandons on-boarding and returns to provider selection
                    // with a fixed message.
                    if (ex is HttpPreconditionFailedException)
                    {
                        GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                        return true;
                    }
                    return false;
                });
            }

            // Clearing the task keeps a consumed result from being reused. The next HandleInput
            // starts a new push.
            _pushTask = null;
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        /// <summary>
        /// The first cancel only stops the pending push and keeps the action on screen. A cancel
        /// with no push running returns to the state the handler was created from.
        /// </summary>
        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
                _pushTask = null;
                action.WaitingPush = false;
                RequestNewInput(action);
                return;
            }

            Finish(_previousState);
        }
    }
}
