/*
 * Runs OTP remedies in three modes. Consume creates an OtpAction, and InitiateAction loads the
 * provider's seed through Logic and lets the seed configure the action with this handler. Typed
 * codes are validated synchronously when Process reaches HandleOtpResult. Push validation runs on
 * a background task whose finally re-enqueues the action, so Process then reaches
 * HandlePushResult. FIDO2 runs a retry loop on its own task and is skipped by Process. The
 * background tasks share a Canceled flag with the activate, deactivate and cancel events, which
 * set it to stop the work and suppress result handling.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    public class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Activation starts one background loop that registers or authenticates against the
        /// challenge until it gets a token, is cancelled, or hits an unlock error. Deactivation and
        /// cancel set the shared Canceled flag, so a running loop stops after its current device
        /// call.
        /// </summary>
        internal void StartFIDO2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            action.OnActivate += () =>
            {
                Log.Info("Activate FIDO2 remedy.");
                // A second activation while a task is stored is ignored, so at most one loop runs
                // for each action.
                if (action.FIDO2Task != null)
                {
                    Log.Warn("Potential logic bug: Attempt to activate FIDO2 remedy twice.");
                    return;
                }

                var fido2Task = new FIDO2OtpTask();
                async Task RunFIDO2()
                {
                    try
                    {
                        string token = null;
                        FIDO2ErrorCode lastErrorCode = FIDO2ErrorCode.NO_ERROR;
                        // Each pass makes exactly one device call, choosing register or
                        // authenticate by the request's flow flag.
                        while (!fido2Task.Canceled)
                        {
                            FIDO2Error error;
                            if (fido2Request.IsRegistrationFlow)
                            {
                                var registration = await Logic.FIDO2Communication.Register(fido2Request.Challenge);
                                token = registration.Result;
                                error = registration.ErrorCode;
                            }
                            else
                            {
                                var authentication = await Logic.FIDO2Communication.Authenticate(fido2Request.Challenge);
                                token = authentication.Result;
                                error = authentication.ErrorCode;
                            }

                            // Checked after the awaited call because deactivation or cancel can
                            // set the flag while the call runs. Returning here skips validation,
                            // and the finally leaves FIDO2Task to the event that cancelled it.
                            if (fido2Task.Canceled)
                            {
                                return;
                            }

                            // Success needs both a non-empty token and NO_ERROR. A token that
                            // comes with an error code keeps the loop going.
                            if (!string.IsNullOrEmpty(token) && error.error_code == FIDO2ErrorCode.NO_ERROR)
                            {
                                break;
                            }

                            // A code equal to the previous pass's code is polled again every 500
                            // ms without touching the prompt. For example, a code reported on
                            // every pass updates the UI once, and only a different code falls
                            // through.
                            if (lastErrorCode == error.error_code)
                            {
                                System.Threading.Thread.Sleep(500);
                                continue;
                            }
                            lastErrorCode = error.error_code;

                            Log.Error($"Error while using FIDO2 devices. Error code: {error.error_code}");
                            ErrorMessage errorMessage = null;
                            bool processing = false;
                            // An invalid key shows a message and keeps looping. An unlock error is
                            // thrown to the catch below, which ends the loop. A retryable error
                            // clears the message and shows the prompt as busy. Anything else shows
                            // an internal error and keeps looping.
                            if (error.IsInvalidKey())
                            {
                                errorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                            }
                            else if (error.IsUnlockError())
                            {
                                throw new ErrorMessageException(DisplayMessages.FIDO2UnlockKeyError, false);
                            }
                            else if (error.ShouldRetry())
                            {
                                processing = true;
                            }
                            else
                            {
                                Log.Error($"Error while using FIDO2 devices. Error code: {error.error_code}");
                                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                            }
                            action.ErrorMessage = errorMessage;
                            action.Processing = processing;
                            RequestNewInput(action);
                        }

                        // Reached after a successful break, or when the loop condition sees
                        // cancellation. The Canceled field is passed by reference, so validation
                        // reads the live flag rather than the value at call time.
                        if (token != null)
                        {
                            // Same argument order as in HandleOtpResult: the token is the OTP,
                            // there is no RADIUS state, push is false and FIDO2 is true.
                            var requestInfo = new OtpRequestInformation(action.RemedyProperties, token, null,
                                action.Timeout, false, true, action.SendPassword);
                            Logic.ValidateOtp(requestInfo, ref fido2Task.Canceled);
                            ShowSuccessfulFeedback(action);
                        }
                    }
                    catch (ErrorMessageException ex)
                    {
                        // Setting Canceled stops the loop. It also makes the finally keep
                        // FIDO2Task set, so a later activation finds a stored task and returns
                        // early.
                        fido2Task.Canceled = true;
                        action.ErrorMessage = new ErrorMessage(ex.Message);
                        action.Processing = false;
                        RequestNewInput(action);
                    }
                    finally
                    {
                        // A loop that ended without cancellation clears FIDO2Task, so the next
                        // activation can start a fresh loop.
                        if (!fido2Task.Canceled)
                        {
                            action.FIDO2Task = null;
                        }
                    }
                }
                // The task object exists before the run starts, so the loop and the three event
                // handlers all share its Canceled flag.
                fido2Task.Task = Task.Run(RunFIDO2);
                action.FIDO2Task = fido2Task;
            };
            action.OnDeactivate += () =>
            {
                Log.Info("Deactivate FIDO2 remedy.");
                if (action.FIDO2Task != null)
                {
                    action.FIDO2Task.Canceled = true;
                }
                action.FIDO2Task = null;
            };
            // ResetEvents clears only OnCancel and OnUserInput, so OnActivate and OnDeactivate stay
            // attached beside the OnCancel added below.
            action.ResetEvents();
            // This handler replaces any cancel handling attached earlier, so it must remove the
            // request itself. A loop that is still running sees Canceled and does not validate.
            action.OnCancel += () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                if (action.FIDO2Task != null)
                {
                    action.FIDO2Task.Canceled = true;
                }
                action.FIDO2Task = null;
                Logic.RemoveRequest(action);
            };
        }

        /// <summary>
        /// Wires push OTP. Activation validates in the background with the literal "push" as the
        /// OTP and the push flag set. When validation ends without cancellation, HasResult is set
        /// and the action is re-enqueued for HandlePushResult. User input starts a new push by
        /// calling this method again.
        /// </summary>
        internal void StartOtpTask(OtpAction action)
        {
            // Needed because OnUserInput calls this method again. Without the reset, each retry
            // would add another copy of the input and cancel handlers.
            action.ResetEvents();
            action.OnActivate += () =>
                      {
                          var pushTask = new PushOtpTask();

                          pushTask.Task = Task.Run(() =>
                          {
                              try
                              {
                                  var requestInfo = new OtpRequestInformation(action.RemedyProperties, "push",
                                      null, action.Timeout, true, false, action.SendPassword);
                                  Logic.ValidateOtp(requestInfo, ref pushTask.Canceled);
                              }
                              finally
                              {
                                  // The finally runs even when ValidateOtp throws. Failures
                                  // therefore also reach HandlePushResult, where Wait rethrows
                                  // them wrapped in an AggregateException.
                                  if (!pushTask.Canceled)
                                  {
                                      pushTask.HasResult = true;
                                      Logic.EnqueueAction(action);
                                  }
                              }
                          });

                          action.PushTask = pushTask;
                      };
            action.OnDeactivate += () =>
            {
                if (action.PushTask != null)
                {
                    action.PushTask.Canceled = true;
                }

                action.PushTask = null;
            };

            action.OnUserInput += () =>
            {
                // Input is accepted only when no push is stored. A finished push is cleared by
                // HandlePushResult, and a cancelled one by OnCancel or OnDeactivate.
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }

                StartOtpTask(action);
                // Processing is set before the refresh, so the prompt shows the busy state for the
                // new attempt.
                action.Processing = true;
                RequestNewInput(action);
            };

            action.OnCancel += () =>
            {
                // Cancel acts in two steps. While a push runs, the first cancel only stops it and
                // returns the prompt to idle. A second cancel, with no push stored, removes the
                // prompt.
                if (action.PushTask == null)
                {
                    Logic.RemoveRequest(action);
                    return;
                }

                action.PushTask.Canceled = true;
                action.Processing = false;
                RequestNewInput(action);
                action.PushTask = null;
            };
        }

        /// <summary>
        /// Returns early unless the push finished without cancellation. For example, an enqueue
        /// that arrives after a cancel finds PushTask null or Canceled set, and does nothing.
        /// </summary>
        private void HandlePushResult(OtpAction action)
        {
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
            {
                return;
            }

            try
            {
                // The task has already finished, because HasResult is set only in its finally.
                // Wait therefore returns at once, or rethrows the validation failure.
                action.PushTask.Task.Wait();

                Logic.RemoveRequest(action);
            }
            catch (AggregateException aggregateException)
            {
                // ErrorMessageException is marked handled and shown on the prompt. For any other
                // exception, Handle throws a new AggregateException containing it.
                aggregateException.Handle((ex) =>
                {
                    if (ex is ErrorMessageException errorMessageException)
                    {
                        action.ErrorMessage = errorMessageException.UiError.IfGlobalOtherwiseLocalError();
                        action.ExtraErrorMessage = errorMessageException.UiError.ExtraMessage;
                        action.Processing = false;
                        RequestNewInput(action);

                        return true;
                    }

                    return false;
                });
            }
            finally
            {
                // Cleared on every outcome, so the retry guard in OnUserInput lets a new push
                // start.
                action.PushTask = null;
            }
        }

        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        /// <summary>
        /// Replaces the plain show step. If no seed can be loaded, the action is torn down as if
        /// cancelled, which removes the request and releases the identifier.
        /// </summary>
        protected override void InitiateAction(IUserAction action)
        {
            if (!InitializeOtpSeed(action as OtpAction))
            {
                RemoveCancelledAction(action);
            }
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyOtp blueprint)
            {
                var otpAction = new OtpAction(blueprint.Message,
                    blueprint.RemedyProperties);
                RequestAction(otpAction, blueprint.ActionIdentifier, props);
            }
        }

        /// <summary>
        /// Used both on the first show and after a RADIUS reinitialize. It rewrites the message's
        /// RADIUS placeholder with the new seed before the seed configures the action.
        /// </summary>
        private bool InitializeOtpSeed(OtpAction action)
        {
            if (Logic.InitializeOtpSeed(action.RemedyProperties.ProviderId, out var seed))
            {
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.Message, seed);
                seed.InitializeAction(action, this);
                return true;
            }

            return false;
        }

        internal void RequestNewInput(OtpAction action)
        {
            Logic.RequestNewInput(action, action.Processing);
        }

        /// <summary>
        /// Shows the seed's information action in front of the OTP prompt. Confirming and
        /// cancelling both remove the information and show the OTP action again, so cancelling here
        /// does not cancel the remedy.
        /// </summary>
        internal void RequestOtpSeedInformationAction(SecretOtp otpSeed, OtpAction otpNormalAction)
        {
            var otpSeedInformation = otpSeed.ToInfoAction(otpNormalAction.Message);
            otpSeedInformation.OnUserInput += () =>
            {
                Logic.RemoveRequest(otpSeedInformation);
                Logic.RequestNewInput(otpNormalAction);
            };
            otpSeedInformation.OnCancel += () =>
            {
                Log.Info($"OTP Seed action with message '{otpSeedInformation.Message}' has been cancelled by the user.");
                Logic.RemoveRequest(otpSeedInformation);
                Logic.RequestNewInput(otpNormalAction);
            };
            Logic.RequestNewInput(otpSeedInformation);
        }

        /// <summary>
        /// Synchronous validation of a typed code. A local flag stands in for the Canceled field,
        /// because no background task exists that could be cancelled.
        /// </summary>
        private void HandleOtpResult(OtpAction action)
        {
            var otpRequestInformation = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, action.Push, action.FIDO2, action.SendPassword);
            try
            {
                // This local is never set to true.
                bool dummyCancelled = false;
                Logic.ValidateOtp(otpRequestInformation, ref dummyCancelled);
                ShowSuccessfulFeedback(action);
            }
            catch (ErrorMessageException errorMessageException)
            {
                action.ErrorMessage = errorMessageException.UiError.IfGlobalOtherwiseLocalError();
                action.ExtraErrorMessage = errorMessageException.UiError.ExtraMessage;
                Logic.RequestNewInput(action);
            }
            catch (RadiusReinitializeException radiusReInitializeException)
            {
                // A RADIUS reinitialize reloads the seed to get a new challenge. If that succeeds,
                // the user is asked to re-enter the code. If it fails, an internal error is shown.
                // Either way, the prompt stays open.
                action.ExtraErrorMessage = radiusReInitializeException.ExtraMessage;
                if (InitializeOtpSeed(action))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
                Logic.RequestNewInput(action);
            }
        }

        /// <summary>
        /// FIDO2 actions are not handled here, because their loop validates on its own task.
        /// </summary>
        public override void Process(IUserAction action)
        {
            if (action is OtpAction otpAction)
            {
                if (otpAction.Push)
                {
                    HandlePushResult(otpAction);
                }
                else if (!otpAction.FIDO2)
                {
                    HandleOtpResult(otpAction);
                }
            }
        }
    }
}
