/*
 * Links the respond-MOTD request, a RespondGenericContract holding only an id, to
 * EmpowerDefaultUserActionContractLogic with no added behavior.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMotdContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMotdContractLogic(RespondGenericContract contract) : base(contract) { }
    }
}
