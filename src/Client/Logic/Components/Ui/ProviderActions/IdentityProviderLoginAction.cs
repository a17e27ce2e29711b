/*
 * Lets the user pick an identity provider at login. The available Providers and the current
 * SelectListProvider are turned into names for the contract, together with the default provider
 * and any validation error. The chosen name comes back either from the interface contract or from
 * the configurator manager's ServiceProvider, is stored in SelectedProviderName and is submitted
 * through SubmitWithLinks.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;


namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class IdentityProviderLoginAction : LoginAction<LiveIdentityProviderContract>
    {
        public List<IdentityProvider> Providers { get; set; }
        public IdentityProvider SelectListProvider { get; set; }
        public string SelectedProviderName { get; set; }
        public string ValidationError { get; internal set; }

        public void Submit(string selectedProvider, bool gotoControllerUrl = false, bool gotoProvider = false)
        {
            SelectedProviderName = selectedProvider;
            SubmitWithLinks(gotoControllerUrl, gotoProvider);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // ValidationError is always wrapped in a new ErrorMessage, even when it is null;
            // whether an empty one is dropped depends on CreateErrorMessagesList.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, new ErrorMessage(ValidationError));
        }

        protected override void SubmitResponse(LiveIdentityProviderContract contract)
        {
            Log.Debug("provider '" + contract.SelectedProvider + "'");
            // Only GotoControllerUrl is passed on, so gotoProvider takes its default of false.
            Submit(contract.SelectedProvider, contract.GotoControllerUrl);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // A service-driven selection is submitted with both navigation flags false.
            Submit(configurationManager.ServiceProvider);
        }

        protected override LiveIdentityProviderContract CreateLoginContract()
        {
            Log.Debug("[Contract: identityProviderAction]");
            var contract = new LiveIdentityProviderContract
            {
                ValidationErrorMessage = ValidationError
            };
            // When Providers is null, both the name array and DefaultProvider become null; Find
            // returns the first provider flagged Default, so with two defaults the earlier one
            // wins.
            contract.Providers = Providers?.Select(p => p.GetName()).ToArray();
            contract.DefaultProvider = Providers?.Find(p => p.Default)?.GetName();
            contract.SelectedProvider = SelectListProvider?.GetName();
            return contract;
        }
    }
}
