/*
 * Passes an app-canceled notification to the action center and turns the outcome into a JSON-RPC
 * result. A normal return gives general success; a thrown exception gives an error carrying that
 * exception's message.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class AppCanceledContractLogic : EmpowerContractLogic<AppCanceledContract>
    {
        public AppCanceledContractLogic(AppCanceledContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(AppCanceledContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try {
                empowerActionCenter.RespondAppCanceled();
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (Exception ex) {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
            }
        }
    }
}
