/*
 * Submits a one-time code for the login step on screen. When the view action is an
 * OnBoardingOtpAction, the contract's Pin becomes the action's Otp, and the action goes to the
 * shared login submit utility, whose out result is returned.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
    {
        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // A code sent while another step is shown, or while no view action exists, is rejected
            // with a general error.
            if (!(viewAction is OnBoardingOtpAction action)) {
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            // Otp must be set before ProcessActionSubmit runs, because the submit works on the
            // action as it stands.
            action.Otp = contract.Pin;
            EmpowerLoginActionUtilities.ProcessActionSubmit(action, out var result);

            return result;
        }
    }
}
