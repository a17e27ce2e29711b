/*
 * Links the respond-message request, a RespondGenericContract holding only an id, to
 * EmpowerDefaultUserActionContractLogic without adding behavior.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMessageContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMessageContractLogic(RespondGenericContract contract) : base(contract) { }
    }
}
