/*
 * Tells the action center that the app was triggered for the action id in the contract, and maps
 * the outcome to a JSON-RPC result. The current view action is ignored.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
    {
        public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try {
                empowerActionCenter.RespondToAppTriggered(contract.Id);
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (Exception ex) {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
            }
        }
    }
}
