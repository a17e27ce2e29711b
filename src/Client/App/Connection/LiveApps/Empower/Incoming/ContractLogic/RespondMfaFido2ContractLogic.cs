/*
 * Links the FIDO2 response, a RespondGenericContract holding only an id, to
 * EmpowerDefaultUserActionContractLogic with no added behavior.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMfaFido2ContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondMfaFido2ContractLogic(RespondGenericContract contract) : base(contract) { }
    }
}
