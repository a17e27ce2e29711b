/*
 * Base for login steps that build a LiveLoginContract. Each subclass supplies CreateLoginContract,
 * and CreateContract then stamps the shared fields onto it: the identity provider name, the
 * controller URL in user form, the Authenticating flag and WizardEnabled. Submissions set the
 * navigation flags and go through SubmitWithProcessing, and Authenticating is only another view of
 * the base Processing flag.
 */
using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Url;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction<TContract> : ProcessingAction<TContract>, ILoginAction, IViewAction where TContract : LiveLoginContract
    {
        protected abstract TContract CreateLoginContract();

        public bool GotoDisplayName { get; set; }

        public bool GotoProvider { get; set; }

        public bool GotoControllerUrl { get; set; }
        public bool GotoAuthentication { get; set; }

        public string IdentityProviderName { get; set; }

        public Uri ControllerUrl { get; set; }

        public bool Authenticating
        {
            get => Processing;
            set => Processing = value;
        }
        public bool WizardEnabled { get; set; } = true;

        public void Respond()
        {
            SubmitWithProcessing();
        }

        /// <summary>
        /// Returns the first entry of GetErrorMessages, or null when the list is empty.
        /// </summary>
        public ErrorMessage GetErrorMessage()
        {
            return GetErrorMessages().FirstOrDefault();
        }

        /// <summary>
        /// All three flags are overwritten on each call, so any flag not passed is reset to false.
        /// </summary>
        public void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false, bool gotoDisplayName = false)
        {
            GotoControllerUrl = gotoControllerUrl;
            GotoProvider = gotoProvider;
            GotoDisplayName = gotoDisplayName;
            SubmitWithProcessing();
        }

        internal override TContract CreateContract()
        {
            var contract = CreateLoginContract();
            contract.IdentityProviderName = IdentityProviderName;
            // A URL the subclass contract already set is kept; only a null one is filled from
            // ControllerUrl.
            contract.InputtedControllerUrl = contract.InputtedControllerUrl ?? UrlFormatter.UserifyControllerUrl(ControllerUrl);
            contract.Authenticating = Authenticating;
            contract.WizardEnabled = WizardEnabled;
            return contract;
        }

        /// <summary>
        /// Both entry points end in ServiceResponse, which throws ProviderNotSupportedException
        /// unless a subclass overrides it.
        /// </summary>
        public void PlapResponse(IConfiguratorManager configurationManager)
        {
            ServiceResponse(configurationManager);
        }

        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
