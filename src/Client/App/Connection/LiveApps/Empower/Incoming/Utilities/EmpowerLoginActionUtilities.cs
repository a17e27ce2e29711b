/*
 * Drives the login screen sequence from outside by submitting each login screen and waiting for
 * the next one the action center publishes. TryMimeLogin goes from the display name screen to the
 * controller URL and identity provider screens. TryLogin goes to the controller URL and provider
 * screens and then fills and submits a screen of a caller-chosen type from a contract. Every step
 * uses the blocking helpers in EmpowerLogicUtilities, so each wait is bounded by JsonRpcTimeout or
 * WaitActionTimeout. A failed step logs a warning and returns false, carrying an error whose
 * message comes from the failing view action or a fixed fallback text.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities
{
    public static class EmpowerLoginActionUtilities
    {
        /// <summary>
        /// Steps run in order: jump to the display name screen, submit it, submit the URL on the
        /// controller URL screen, then handle whichever screen follows. Each step depends on the
        /// screen the previous one produced.
        /// </summary>
        public static bool TryMimeLogin(ILoginAction loginAction, string url, string displayName, EmpowerActionCenter actionCenter, out EmpowerJsonRpcResult jsonRpcResult)
        {
            // The jump must both complete and land on a SetDisplayNameAction; anything else ends
            // the login with a validation error.
            if (!TryGotoDisplayName(loginAction, actionCenter, out var viewAction) || !(viewAction is SetDisplayNameAction setDisplayNameAction))
            {
                Log.Warn($"Unable to start display name login action: {viewAction?.GetErrorMessage()}");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(GetValidationError(viewAction));
                return false;
            }
            
            setDisplayNameAction.TryAutoLogin = false;
            // A null or empty displayName keeps whatever name the screen already holds.
            if (!string.IsNullOrEmpty(displayName))
            {
                setDisplayNameAction.DisplayName = displayName;
            }

            if (!ProcessActionSubmit(setDisplayNameAction, out jsonRpcResult))
            {
                var errorMessage = GetValidationError(viewAction);
                Log.Warn($"Display name could not be verified. '{errorMessage}'");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(errorMessage);
                return false;

            }
           
            // Waits up to WaitActionTimeout for the controller URL screen to be published after
            // the display name submit.
            if (!EmpowerLogicUtilities.WaitUntilCondition(action => action is ControllerUrlLoginAction, actionCenter, out var currentViewAction))
            {
                Log.Warn($"Didn't get to controller URL.");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }
            
            // Checked again only to obtain the typed variable; the wait above already tested this
            // type.
            if (!(currentViewAction is ControllerUrlLoginAction controllerUrlAction))
            {
                Log.Warn($"Still not in controller URL.");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }
            
            controllerUrlAction.ControllerUrlDisplayString = url;
            if (!ProcessActionSubmit(controllerUrlAction, out jsonRpcResult))
            {
                var errorMessage = GetValidationError(controllerUrlAction);
                Log.Warn($"Controller could not be reached. '{errorMessage}'");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(errorMessage);
                return false;
            }

            // Three screens may follow the controller URL: identity provider, certificate trust or
            // an authentications screen.
            if (!EmpowerLogicUtilities.WaitUntilCondition(action => action is IdentityProviderLoginAction 
                                                                    || action is TrustCertificateAction 
                                                                    || action is IAuthenticationsAction, 
                    actionCenter, out currentViewAction))
            {
                Log.Warn($"Didn't get to certificate or IDP.");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }

            // An authentications screen ends with a result built from 66, and a certificate trust
            // screen ends with true while jsonRpcResult still holds the GeneralSuccess from the
            // controller URL submit.
            switch (currentViewAction)
            {
                case IAuthenticationsAction action:
                    jsonRpcResult =
                        EmpowerJsonRpcResult.CreateResult(66);
                    return true;
                case TrustCertificateAction action:
                    return true;
            }

            if (!(currentViewAction is IdentityProviderLoginAction identityProviderLoginAction))
            {
                Log.Warn($"Still not in IDP.");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }
            

            // Only the identity provider screen is submitted here, and its failure is reported
            // with the fixed validation text.
            if (!ProcessActionSubmit(identityProviderLoginAction, out jsonRpcResult))
            {
                var errorMessage = GetValidationError(identityProviderLoginAction);
                Log.Warn($"Could not connect using IDP. '${errorMessage}'");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }

            // Success means an identity provider or authentications screen appeared next; the
            // returned result is the GeneralSuccess from the provider submit.
            if (!EmpowerLogicUtilities.WaitUntilCondition(action => action is IdentityProviderLoginAction || action is IAuthenticationsAction, actionCenter, out currentViewAction))
            {
                Log.Warn($"Unable to start Login attempt.");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginValidationFailed);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// TLoginActionType picks the screen that receives the contract, and fillActionFunc copies
        /// contract values onto it. On a failure after the jump, the error falls back to the
        /// connection message rather than the validation one.
        /// </summary>
        public static bool TryLogin<TLoginActionType, TContract>(ILoginAction loginAction, TContract contract, 
            Action<TLoginActionType, TContract> fillActionFunc,
            EmpowerActionCenter actionCenter, out EmpowerJsonRpcResult jsonRpcResult) 
            where TLoginActionType : ILoginAction
        {

            // If we already have a dedicated action; fill it already
            // Otherwise we need to jump through the login actions first.
            if (loginAction is TLoginActionType typedLoginAction)
            { 
                // When the caller is already on the wanted screen, no navigation happens; the
                // submit result is the whole outcome.
                fillActionFunc(typedLoginAction, contract);
                return ProcessActionSubmit(loginAction, out jsonRpcResult);

            }
            
            // Retry each action till controller url display message appears.
            if (!TryGotoController(loginAction, actionCenter, out var viewAction) || !(viewAction is ControllerUrlLoginAction controllerUrlAction))
            {
                Log.Warn($"Unable to start server processing");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(GetError(viewAction));
                return false;
            }

            // The controller URL screen is submitted unchanged, as TryGotoController left it.
            if (!ProcessActionSubmit(controllerUrlAction, out jsonRpcResult))
            {
                var errorMessage = GetError(viewAction);
                Log.Warn($"Server could not be reached '{errorMessage}'");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(errorMessage);
                return false;
            }

            if (!EmpowerLogicUtilities.WaitUntilCondition(action => action is IdentityProviderLoginAction || action is TrustCertificateAction, actionCenter, out var currentViewAction))
            {
                Log.Warn("IDP could not be processed");
                jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
                return false;
            }

            // A certificate trust screen stops the login with the not-trusted message instead of
            // continuing to the provider.
            if (currentViewAction is TrustCertificateAction)
            {
                Log.Warn("Certificate isn't trusted");
                jsonRpcResult = 
                    EmpowerJsonRpcResult.CreateErrorWithCustomMessage(DisplayMessages.LoginCertNotTrusted);
                return false;
            }

            if (!(currentViewAction is IdentityProviderLoginAction identityProviderLoginAction))
            {
                Log.Warn("IDP could not be processed");
                jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
                return false;
            }

            // The provider submit must succeed before the typed login screen can be awaited.
            if (!ProcessActionSubmit(identityProviderLoginAction, out jsonRpcResult))
            {
                var errorMessage = GetError(identityProviderLoginAction);
                Log.Warn($"Could not connect using IDP '${errorMessage}'");
                jsonRpcResult = EmpowerJsonRpcResult.CreateErrorWithCustomMessage(errorMessage);
                return false;
            }

            // After the provider submit, the next screen must be of the requested type; anything
            // else is a general error.
            if (EmpowerLogicUtilities.WaitUntilCondition(action => action is TLoginActionType, actionCenter, out currentViewAction)
                && currentViewAction is TLoginActionType loginActionType)
            {
                fillActionFunc(loginActionType, contract);
                return ProcessActionSubmit(loginActionType, out jsonRpcResult);
            }

            Log.Warn("Unable to start Login attempt");
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
            return false;
        }

        // ILoginAction utils

        public static bool ProcessActionSubmit(ILoginAction loginAction,
            out EmpowerJsonRpcResult jsonRpcResult)
        {
            // Routes the submit through EmpowerLogicUtilities.ProcessAction, so a timeout or any
            // error message on the action becomes the returned result.
            return ProcessAction(loginAction, (action =>
            {
                action.Submit();
            }), out jsonRpcResult);
        }
        
        public static bool ProcessActionCancel(ILoginAction loginAction,
            out EmpowerJsonRpcResult jsonRpcResult)
        {
            // Same as the submit helper, but runs Cancel, so cancelling is awaited and reported
            // the same way.
            return ProcessAction(loginAction, (action =>
            {
                action.Cancel();
            }), out jsonRpcResult);
        }

        /// <summary>
        /// Adapts an ILoginAction step to the IAction callback; the cast always succeeds because
        /// ProcessAction passes back the same loginAction it was given.
        /// </summary>
        private static bool ProcessAction(ILoginAction loginAction, System.Action<ILoginAction> actionFunc, out EmpowerJsonRpcResult jsonRpcResult)
        {
            return EmpowerLogicUtilities.ProcessAction(loginAction, (action =>
            {
                var currentLoginAction = action as ILoginAction;
                actionFunc(currentLoginAction);

            }), out jsonRpcResult);
        }
        
        // Complex ILoginAction utils

        public static bool TryGotoDisplayName(ILoginAction loginAction, EmpowerActionCenter actionCenter, out IViewAction newViewAction)
        {
            // Each jump helper sets exactly one of the three SubmitWithLinks flags; this one sets
            // the third.
            return TryJumpLogic(loginAction, (action =>
            {
                action.SubmitWithLinks(false, false, true);
            }), actionCenter, out newViewAction);
        }

        public static bool TryGotoController(ILoginAction loginAction,  EmpowerActionCenter actionCenter, out IViewAction newViewAction)
        {
            // Sets only the first SubmitWithLinks flag, which TryLogin uses to reach the
            // controller URL screen.
            return TryJumpLogic(loginAction, (action =>
            {
                action.SubmitWithLinks(true, false, false);
            }), actionCenter, out newViewAction);
        }

        public static bool TryGotoProvider(ILoginAction loginAction,  EmpowerActionCenter actionCenter, out IViewAction newViewAction)
        {
            // Sets only the second SubmitWithLinks flag.
            return TryJumpLogic(loginAction, (action =>
            {
                action.SubmitWithLinks(false, true, false);
            }), actionCenter, out newViewAction);
        }
        
        /// <summary>
        /// Returns true only when processing completes and a new view action arrives; either wait
        /// timing out gives false.
        /// </summary>
        private static bool TryJumpLogic(ILoginAction loginAction, System.Action<ILoginAction> actionFunc,  EmpowerActionCenter actionCenter, out IViewAction newViewAction)
        {
            newViewAction = null;
            // Actions without IProcessingAction cannot be awaited, so the jump fails with a null
            // view action.
            if (!(loginAction is IProcessingAction processingAction))
            {
                return false;
            }
            // The view action wait starts before the action runs so an update raised during
            // processing is still caught; both waits share the same JsonRpcTimeout window.
            var viewActionTask = EmpowerLogicUtilities.GetViewActionTask(actionCenter, EmpowerJsonRpcConstants.JsonRpcTimeout);
            var resultTask = processingAction.CreateCompletionTask(EmpowerJsonRpcConstants.JsonRpcTimeout);
            actionFunc(loginAction);
            if (!resultTask.Result)
            {
                resultTask.Dispose();
                return false;
            }
            
            newViewAction = viewActionTask.Result;
            // A null from the view action task means no screen was published within the timeout.
            return newViewAction != null;
        }

        /// <summary>
        /// Falls back to the LoginValidationFailed text when the view action has no error.
        /// </summary>
        private static string GetValidationError(IViewAction viewAction)
        {
            return GetError(viewAction, new ErrorMessage(DisplayMessages.LoginValidationFailed));
        }
        
        /// <summary>
        /// Falls back to the CouldNotEstablishConnection text when the view action has no error.
        /// </summary>
        private static string GetError(IViewAction viewAction)
        {
            return GetError(viewAction, new ErrorMessage(DisplayMessages.CouldNotEstablishConnection));
        }

        private static string GetError(IViewAction viewAction, ErrorMessage errorMessage)
        {
            // A null viewAction also yields null here, so the fallback message is used.
            var viewActionError = viewAction?.GetErrorMessage();
            if (viewActionError == null)
            {
                viewActionError = errorMessage;
            }

            return viewActionError.Message;
        }
    }
}
