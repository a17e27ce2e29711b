/*
 * Forwards the requested auto-start flag to the action center and answers with a JSON-RPC result
 * whose value is true, whatever the current view action is.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
    {
        public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            empowerActionCenter.RespondToAutoStart(contract.AutoStart);
            // This handler returns CreateResult(true) instead of GeneralSuccess, which most other
            // handlers here use, so the caller receives a boolean result value.
            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
