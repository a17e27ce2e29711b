/*
 * Sets the display name in one of two ways. When the current view action is a
 * SetDisplayNameAction, the raw name is placed on it and submitted through the login utilities.
 * Otherwise the name is validated first, and if it is accepted, the validated form goes to the
 * action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profiling;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetDisplayNameContractLogic : EmpowerContractLogic<SetDisplayNameContract>
    {
        public SetDisplayNameContractLogic(SetDisplayNameContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetDisplayNameContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            // This path does not call DisplayNameValidation; contract.Name is assigned to the
            // action exactly as received.
            if (viewAction is SetDisplayNameAction action)
            {
                action.DisplayName = contract.Name;
                EmpowerLoginActionUtilities.ProcessActionSubmit(action, out var result);
                return result;
            }

            // Validate has a separate displayName output, and that value, not contract.Name, is
            // what the action center receives. On failure, the validator's error message is
            // returned with FunctionErrorReturnCode.
            if (!DisplayNameValidation.Validate(contract.Name, out var displayName, out var errorMessage))
            {
                return EmpowerJsonRpcResult.CreateError(EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode,
                    errorMessage.Message);
            }

            empowerActionCenter.RespondToDisplayName(displayName);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
