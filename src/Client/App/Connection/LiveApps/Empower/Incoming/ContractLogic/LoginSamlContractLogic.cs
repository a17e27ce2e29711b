/*
 * Connects SAML login to the generic login-action logic. The LoginSamlContract has no fields, so
 * SetLoginActionData leaves the SamlLoginAction unchanged.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

 namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginSamlContractLogic : EmpowerLoginActionContractLogic<LoginSamlContract, SamlLoginAction>
    {
        public LoginSamlContractLogic(LoginSamlContract contract) : base(contract) { }

        protected override void SetLoginActionData(SamlLoginAction action, LoginSamlContract contract)
        {
            // None.
        }
    }
}
