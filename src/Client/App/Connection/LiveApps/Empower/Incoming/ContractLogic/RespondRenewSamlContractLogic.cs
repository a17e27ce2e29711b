using System.Diagnostics.CodeAnalysis;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    // [AGT-26554] Keep zombie code as it may be revisited in the future for the purpose of renewing creds.
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class RespondRenewSamlContractLogic : EmpowerDefaultUserActionContractLogic
    {
        /// <summary>
        /// Its behaviour comes entirely from the default user action logic.
        /// </summary>
        public RespondRenewSamlContractLogic(RespondGenericContract contract) : base(contract) { }
    }
}
