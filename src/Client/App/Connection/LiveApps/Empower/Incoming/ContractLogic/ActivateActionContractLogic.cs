/*
 * Handles a request naming a user action by id: the action center is told to activate that action,
 * and general success is returned. The current view action is not consulted.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class ActivateActionContractLogic : EmpowerContractLogic<UserActionContract>
    {
        public ActivateActionContractLogic(UserActionContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            empowerActionCenter.ActivateAction(contract.Id);

            // Success is returned unconditionally, so the caller's result does not reflect what
            // ActivateAction did with the given id.
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
