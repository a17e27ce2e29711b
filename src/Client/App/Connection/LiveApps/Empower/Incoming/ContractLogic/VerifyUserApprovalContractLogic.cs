/*
 * Handles a user-approval request by calling Respond on the current UserApprovalAction and
 * returning GeneralSuccess. When another action is current, it returns InternalError and leaves
 * that action untouched.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
    {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            if (viewAction is UserApprovalAction userApprovalAction)
            {
                userApprovalAction.Respond();
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }

            return EmpowerJsonRpcReturnCodes.InternalError;
        }
    }
}
