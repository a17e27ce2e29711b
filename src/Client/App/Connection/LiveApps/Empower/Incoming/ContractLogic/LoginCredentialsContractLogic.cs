/*
 * Supplies the credentials step of a login. SetLoginActionData copies username, password and the
 * remember-me flag from the request onto a CredentialsLoginAction.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract,
        CredentialsLoginAction>
    {
        public LoginCredentialsContractLogic(LoginCredentialsContract contract) : base(contract) { }

        protected override void SetLoginActionData(CredentialsLoginAction action, LoginCredentialsContract contract)
        {
            // All three values are copied as received; nothing is checked or trimmed at this
            // point.
            action.Username = contract.Username;
            action.Password = contract.Password;
            action.RememberMe = contract.RememberMe;
        }
    }
}
