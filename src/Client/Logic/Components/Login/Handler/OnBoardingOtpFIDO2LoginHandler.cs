/*
 * Drives FIDO2 on-boarding. DefaultActionData fills the on-boarding page and starts a background
 * task that registers or authenticates with the security key, retrying until it gets an assertion,
 * is canceled or hits an error that ends the step. The assertion is validated with the controller;
 * the task then sets HasResult and calls RequireProcessing, so the next HandleInput fetches the
 * entitlement token and finishes with LoggingIn. Failures finish with the SelectedProvider state
 * and an error, and cancel returns to the state given at construction. The background task and the
 * handler share _fido2Task and its Canceled flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpFIDO2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly IdentityProvider _provider;
        private readonly LoginState _previousState;
        private readonly IFIDO2Communication _fido2Communication;
        /// <summary>
        /// Current background attempt: Canceled stops its loop and suppresses its result, and
        /// HasResult tells HandleInput the attempt is done.
        /// </summary>
        private FIDO2OtpTask _fido2Task;

        public OnBoardingOtpFIDO2LoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi, IFIDO2Communication fido2Communication, IdentityProvider provider, LoginData loginData, LoginState previousState) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _previousState = previousState;
            _fido2Communication = fido2Communication;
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

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        /// <summary>
        /// Called from the base Finish, so any finish, including one raised inside the task, marks
        /// the attempt canceled before the reference is dropped.
        /// </summary>
        protected override void CleanUp()
        {
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
            }

            _fido2Task = null;
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.IdentityProviderName = _provider?.DisplayName;
            action.FIDO2 = true;
            // Requires the seed to be a FIDO2Otp; any other type makes the cast throw.
            action.IsFIDO2RegistrationFlow = ((FIDO2Otp)LoginData.OnBoardingOtpSeed).IsRegistrationFlow;
            // Each call starts a new attempt and replaces _fido2Task.
            StartOtpTask(action);
        }

        private void StartOtpTask(OnBoardingOtpAction action)
        {
            var fido2Task = new FIDO2OtpTask();
            // Runs on a thread-pool thread, so Finish, RequestNewInput and RequireProcessing are
            // called from off the caller's thread.
            fido2Task.Task = Task.Run(async () =>
            {
                try
                {
                    string fidoChallengeAssertion = null;
                    FIDO2Otp fido2Request = (FIDO2Otp) LoginData.OnBoardingOtpSeed;
                    FIDO2ErrorCode lastErrorCode = FIDO2ErrorCode.NO_ERROR;
                    while (!fido2Task.Canceled)
                    {
                        FIDO2Error error = new FIDO2Error();
                        error.error_code = FIDO2ErrorCode.NO_ERROR;
                        if (fido2Request.IsRegistrationFlow)
                        {
                            var result = await _fido2Communication.Register(fido2Request.Challenge);                            
                            fidoChallengeAssertion = result.Result;
                            error = result.ErrorCode;
                        }
                        else
                        {
                            var result = await _fido2Communication.Authenticate(fido2Request.Challenge);
                            fidoChallengeAssertion = result.Result;
                            error = result.ErrorCode;
                        }

                        // Checked after the awaited call because a cancel may arrive while the key
                        // is in use; the result is then discarded.
                        if (fido2Task.Canceled)
                        {
                            return;
                        }

                        // A repeated error code is not reported again. Example: two failures with
                        // code X; the first differs from NO_ERROR, so it is logged and shown, and
                        // the second equals X, so the loop waits 500 ms and retries silently. An
                        // empty assertion with NO_ERROR also takes the silent path, since
                        // lastErrorCode starts at NO_ERROR.
                        if (!string.IsNullOrEmpty(fidoChallengeAssertion) && error.error_code == FIDO2ErrorCode.NO_ERROR)
                        {
                            // Everything is fine. Lets move forward.
                            break;
                        }
                        else if (lastErrorCode == error.error_code)
                        {
                            // No need to show more errors. Lets sleep and continue.
                            Thread.Sleep(500);
                            continue;
                        }
                        else
                        {
                            // Remembered so the same code isn't shown again on the next pass.
                            lastErrorCode = error.error_code;

                            Log.Error($"Error while using FIDO2 devices. Error code: {error.error_code}");
                            // Retryable errors clear the message and an invalid key shows a
                            // message, and both keep the loop going; an unlock error or any other
                            // error finishes the step back at provider selection and leaves the
                            // loop.
                            if (error.ShouldRetry())
                            {
                                action.ErrorMessage = null;
                            }
                            else if (error.IsInvalidKey())
                            {
                                action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                            } else if (error.IsUnlockError())
                            {
                                GoBackToLogin(new ErrorMessage(DisplayMessages.FIDO2UnlockKeyError));
                                break;
                            } else {
                                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                                break;
                            }
                            // Refreshes the page with the new error state; the two finishing
                            // branches never reach it.
                            RequestNewInput(action);
                        }
                    }

                    // Validates the assertion with the controller; Canceled is passed by
                    // reference, so the call works on the task's own flag rather than a copy.
                    if (fidoChallengeAssertion != null)
                    {
                        LoginApi.ValidateOnBoardingOtp(LoginData.OnBoardingOtpSeed, fidoChallengeAssertion, ref fido2Task.Canceled);
                    }

                    return;
                }
                catch (ErrorMessageException e)
                {
                    // Marked canceled first so the finally block does not also signal processing.
                    fido2Task.Canceled = true;
                    Finish(new LoginHandlerResult(LoginState.SelectedProvider, new ErrorMessage(e.Message)));
                    return;
                }
                catch (HttpPreconditionFailedException)
                {
                    fido2Task.Canceled = true;
                    GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                    return;
                }
                finally
                {
                    // Signals the base that the attempt ended so Process runs HandleInput; skipped
                    // when canceled, which the catch blocks and CleanUp set.
                    if (!fido2Task.Canceled)
                    {
                        fido2Task.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            _fido2Task = fido2Task;
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.SelectedProvider, error));
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // While the attempt is still running, a submission only re-shows the page.
            if (_fido2Task != null && !_fido2Task.HasResult)
            {
                // loop until OtpTask provides result
                RequestNewInput(action);
                return;
            } 

            try
            {
                // Reached once the attempt has a result, or when no attempt exists.
                LoginApi.RetrieveEntitlementToken(LoginData);

                Finish(LoginState.LoggingIn);
            }
            catch (ErrorMessageException e)
            {
                GoBackToLogin(e.UiError.GlobalError);
            }
            // Cleared after processing, whether the token fetch succeeded or failed.
            _fido2Task = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            // Cancels the running attempt and clears the waiting state before returning to the
            // state given at construction.
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
                _fido2Task = null;
                action.WaitingPush = false;
            }
            Finish(_previousState);
        }
    }
}
