/*
 * Responds to a client-update prompt for the action id in the contract by forwarding that id to
 * the action center, then reports general success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
    {
        public RespondClientUpdateContractLogic(RespondGenericContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            // The current view action is not checked, so this call is made whatever step is on
            // screen.
            empowerActionCenter.RespondToClientUpdate(contract.Id);

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
