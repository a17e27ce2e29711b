/*
 * Starts a login from a URL and display name, but only while a login step is on screen.
 * TryMimeLogin receives the current login action, the contract's url and display name, and the
 * action center, and its out result is returned.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetMimeUrlContractLogic : EmpowerContractLogic<SetMimeUrlContract>
    {
        public SetMimeUrlContractLogic(SetMimeUrlContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetMimeUrlContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            // A view action that is not a login action, or none at all, is logged as a warning and
            // answered with MimeStateInvalid instead of a general error.
            if (!(viewAction is ILoginAction action))
            {
                Log.Warn("Invalid state - Mime URL can only be set during login");
                return EmpowerJsonRpcReturnCodes.MimeStateInvalid;
            }
            // The boolean return of TryMimeLogin is not used; the out result alone carries the
            // outcome to the caller.
            EmpowerLoginActionUtilities.TryMimeLogin(action, contract.Url, contract.DisplayName, empowerActionCenter, out var result);
            return result;
        }
    }
}
