using System.Diagnostics.CodeAnalysis;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    // [AGT-26554] Keep zombie code as it may be revisited in the future for the purpose of renewing creds.
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class RespondEnterPasswordContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract,
        EnterPasswordCredentialsAction>
    {
        public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract) { }

        /// <summary>
        /// Only the password is taken from the contract before the base class submits the action.
        /// </summary>
        protected override void SetActionData(RespondCredentialsContract contract,
            EnterPasswordCredentialsAction action)
        {
            action.Password = contract.Password;
        }
    }
}
