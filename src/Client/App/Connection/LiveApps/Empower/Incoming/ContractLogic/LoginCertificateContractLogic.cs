/*
 * Supplies the certificate-specific step of a login. SetLoginActionData copies the request's
 * thumbprint onto a CertificateLoginAction, and the generic base class is typed to this contract
 * and this action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCertificateContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract,
        CertificateLoginAction>
    {
        public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract) { }

        protected override void SetLoginActionData(CertificateLoginAction action, LoginCertificateContract contract)
        {
            // Only the thumbprint is set; the action receives no other data from this request.
            action.SetCertificateThumbprint(contract.Thumbprint);
        }
    }
}
