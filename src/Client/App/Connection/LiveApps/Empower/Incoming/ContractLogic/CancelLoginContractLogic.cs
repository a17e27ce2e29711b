/*
 * Cancels the login step on screen when that step is an OnBoardingOtpAction, then lets the shared
 * login utilities build the JSON-RPC result for the cancellation. The empty contract carries no
 * data, so the outcome depends only on the current view action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public CancelLoginContractLogic(EmptyContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            // Any other view action, or a null one, fails the pattern match and yields a general
            // error without touching the action center.
            if (!(viewAction is OnBoardingOtpAction action))
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            // Cancel runs on the action first; ProcessActionCancel then works from that action and
            // supplies the result through its out parameter.
            action.Cancel();
            EmpowerLoginActionUtilities.ProcessActionCancel(action, out var result);
            return result;
        }
    }
}
