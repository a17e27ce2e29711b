/*
 * Answers a pending OtpAction with a code. SetActionData copies the contract's Pin into the
 * action's Otp, and the EmpowerUserActionContractLogic base supplies the remaining handling.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMfaContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
    {
        public RespondMfaContractLogic(RespondMfaContract contract) : base(contract) { }

        protected override void SetActionData(RespondMfaContract contract, OtpAction action)
        {
            action.Otp = contract.Pin;
        }
    }
}
