/*
 * Answers a pending ReasonAction. SetActionData copies the contract's Reason string onto the
 * action, and the EmpowerUserActionContractLogic base handles the rest of the request.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondReasonContractLogic : EmpowerUserActionContractLogic<RespondReasonContract, ReasonAction>
    {
        public RespondReasonContractLogic(RespondReasonContract contract) : base(contract) { }

        protected override void SetActionData(RespondReasonContract contract, ReasonAction action)
        {
            action.Reason = contract.Reason;
        }
    }
}
