/*
 * Uses the same flow as the FIDO2 handler: an empty push request submits the on-screen
 * OnBoardingOtpAction unchanged, and the shared login submit utility supplies the JSON-RPC result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaPushContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public LoginMfaPushContractLogic(EmptyContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // If the current view action is not an OnBoardingOtpAction, or is null, a general
            // error is returned and nothing is submitted.
            if (!(viewAction is OnBoardingOtpAction action))
            {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            // No data is set on the action before the submit.
            EmpowerLoginActionUtilities.ProcessActionSubmit(action, out var empowerJsonRpcResult);
            return empowerJsonRpcResult;
        }
    }
}
