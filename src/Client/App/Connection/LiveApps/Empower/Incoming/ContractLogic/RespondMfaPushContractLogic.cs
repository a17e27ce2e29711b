/*
 * Cycles and submits the user action named by the contract's id. The action center deactivates and
 * then activates that action, the action is fetched again by id, and the shared user-action submit
 * utility produces the JSON-RPC result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMfaPushContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public RespondMfaPushContractLogic(UserActionContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            empowerActionCenter.DeactivateAction(contract.Id);
            empowerActionCenter.ActivateAction(contract.Id);

            // The action is looked up again after activation, so the submit works on what
            // GetAction returns at that point, not on the view action passed in.
            EmpowerUserActionUtilities.ProcessActionSubmit(empowerActionCenter.GetAction(contract.Id), out var result);
            return result;
        }
    }
}
