/*
 * Finds a pending user action by id, checks that it has the expected type and submits it through
 * the shared processing helper. Each failure sets its own JSON-RPC code: an unknown id gives
 * UaRequestNotFoundError and a wrong type gives GeneralError.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities
{
    public static class EmpowerUserActionUtilities
    {
        /// <summary>
        /// On failure validatedAction stays default; on success the result is GeneralSuccess.
        /// </summary>
        public static bool ValidateUserAction<TActionType>(string id, EmpowerActionCenter empowerActionCenter, out TActionType validatedAction, out EmpowerJsonRpcResult jsonRpcResult)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
            validatedAction = default(TActionType);
            var uaAction = empowerActionCenter.GetAction(id);
            if (uaAction == null)
            {
                jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
                return false;
            }

            if (!(uaAction is TActionType userAction))
            {
                jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
                return false;   
            }

            validatedAction = userAction;
            return true;
        }
        
        public static bool ProcessActionSubmit(IUserAction userAction,
            out EmpowerJsonRpcResult jsonRpcResult)
        {
            // Submit goes through EmpowerLogicUtilities.ProcessAction, so timeouts and error
            // messages on the action become the result.
            return ProcessAction(userAction, (action =>
            {
                action.Submit();
            }), out jsonRpcResult);
        }
        /// <summary>
        /// The cast back to IUserAction always succeeds because the shared helper passes the same
        /// action it received.
        /// </summary>
        private static bool ProcessAction(IUserAction userAction, System.Action<IUserAction> actionFunc, out EmpowerJsonRpcResult jsonRpcResult)
        {
            return EmpowerLogicUtilities.ProcessAction(userAction, (action =>
            {
                var uaAction = action as IUserAction;
                actionFunc(uaAction);

            }), out jsonRpcResult);
        }
    }
}
