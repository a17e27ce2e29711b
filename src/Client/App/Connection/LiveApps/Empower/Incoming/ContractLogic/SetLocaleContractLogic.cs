/*
 * Forwards the requested locale string to the action center and reports general success.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
    {
        public SetLocaleContractLogic(SetLocaleContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // The locale is passed through as received. The current view action plays no part, so
            // this works at any step.
            empowerActionCenter.RespondToSetLocale(contract.Locale);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
