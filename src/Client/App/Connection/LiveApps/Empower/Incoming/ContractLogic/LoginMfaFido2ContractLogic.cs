/*
 * Treats an empty FIDO2 request as a signal to submit the OnBoardingOtpAction currently on screen
 * as it stands. Nothing from the contract is written to the action, and the login submit utility
 * produces the result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaFido2ContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // Outside that step, or with no view action at all, the request fails with a general
            // error.
            if (!(viewAction is OnBoardingOtpAction action)) {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            // The utility's out value is returned unchanged, so success and error codes come
            // entirely from ProcessActionSubmit.
            EmpowerLoginActionUtilities.ProcessActionSubmit(action, out var empowerJsonRpcResult);
            return empowerJsonRpcResult;
        }
    }
}
