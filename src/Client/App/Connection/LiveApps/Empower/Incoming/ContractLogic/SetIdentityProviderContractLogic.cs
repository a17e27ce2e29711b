/*
 * Chooses an identity provider during login. If the current view action is not already an
 * IdentityProviderLoginAction, the login utilities are asked to move to the provider step, and
 * that step must be one. The contract's name is then recorded on the action and the action is
 * submitted.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetIdentityProviderContractLogic : EmpowerContractLogic<SetIdentityProviderContract>
    {
        public SetIdentityProviderContractLogic(SetIdentityProviderContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetIdentityProviderContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            if (!(viewAction is IdentityProviderLoginAction action))
            {
                // The as cast gives null for a view action that is not an ILoginAction, and
                // TryGotoProvider receives that null as is. A failed move becomes an internal
                // error.
                if (!EmpowerLoginActionUtilities.TryGotoProvider(viewAction as ILoginAction, empowerActionCenter,
                    out var nextAction))
                {
                    return EmpowerJsonRpcReturnCodes.InternalError;
                }

                // A move that succeeds but lands on another kind of step is also treated as an
                // internal error, so the cast below never fails.
                if (!(nextAction is IdentityProviderLoginAction))
                {
                    return EmpowerJsonRpcReturnCodes.InternalError;
                }

                action = (IdentityProviderLoginAction) nextAction;
            }

            // The same name is written to both IdentityProviderName and SelectedProviderName
            // before the submit.
            action.IdentityProviderName = contract.Name;
            action.SelectedProviderName = contract.Name;
            EmpowerLoginActionUtilities.ProcessActionSubmit(action, out var result);
            return result;
        }
    }
}
