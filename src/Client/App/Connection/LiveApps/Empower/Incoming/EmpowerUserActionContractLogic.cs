/*
 * Base for contracts that answer a pending user action. The contract's Id is used to look up and
 * validate the action, and the subclass copies contract data onto it through SetActionData. The
 * action is then submitted, and each step reports its outcome as an EmpowerJsonRpcResult.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public abstract class EmpowerUserActionContractLogic<TContract, TActionType> : EmpowerContractLogic<TContract>
        where TContract : UserActionContract
        where TActionType : IUserAction
    {
        protected abstract void SetActionData(TContract contract, TActionType action);

        public EmpowerUserActionContractLogic(TContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // When lookup or validation fails, the utility's result is returned, and neither
            // SetActionData nor the submit runs.
            if (!EmpowerUserActionUtilities.ValidateUserAction(contract.Id, empowerActionCenter, out TActionType action, out var result))
            {
                return result;
            }

            // Runs before the submit so the submitted action already carries the contract's data.
            SetActionData(contract, action);

            EmpowerUserActionUtilities.ProcessActionSubmit(action, out result);

            return result;
        }
    }
}
