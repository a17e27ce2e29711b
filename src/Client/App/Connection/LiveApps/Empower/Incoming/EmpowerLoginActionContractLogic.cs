/*
 * Base for login contracts. Processing goes ahead only while the current view action is a login
 * action. The login itself is left to EmpowerLoginActionUtilities.TryLogin, and subclasses supply
 * SetLoginActionData to copy contract data onto the typed login action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract>
        where TContract : LoginContract
        where TLoginActionType : ILoginAction
    {
        protected abstract void SetLoginActionData(TLoginActionType action, TContract contract);

        protected EmpowerLoginActionContractLogic(TContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // A null view action also fails this check, for example before any view update has
            // arrived, and yields code -101.
            if (!(viewAction is ILoginAction loginAction))
            {
                Log.Warn($"Invalid state - unable to login with on view '{viewAction}'");
                return EmpowerJsonRpcReturnCodes.LoginStateInvalid;
            }

            // The outcome comes back through the out result, which is returned as is.
            EmpowerLoginActionUtilities.TryLogin<TLoginActionType, TContract>(loginAction, contract, SetLoginActionData, empowerActionCenter, out var result);

            return result;
        }

    }
}
