/*
 * Default user action contract handling. SetActionData copies nothing from the contract, so
 * processing only looks up and validates the user action named by the contract's Id and then
 * submits it unchanged, following the base class's steps.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
    {
        protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract)
        {
        }

        protected override void SetActionData(RespondGenericContract contract, IUserAction action)
        {
        }
    }
}
