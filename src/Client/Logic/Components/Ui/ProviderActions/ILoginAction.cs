/*
 * Login wizard action. It carries the provider name, the controller Uri, an Authenticating flag,
 * four Goto flags and a WizardEnabled flag. PlapResponse and ServiceResponse each take an
 * IConfiguratorManager.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;
    using Shared.Client.App.Interfaces;
    using Types;

    public interface ILoginAction : IViewAction, IAction
    {
        string IdentityProviderName { get; set; }
        Uri ControllerUrl { get; set; }
        
        bool Authenticating { get; set; }
        
        bool GotoDisplayName { get; set; }
        
        bool GotoControllerUrl { get; set; }
        
        bool GotoProvider { get; set; }
        
        bool GotoAuthentication { get; set; }

        bool WizardEnabled { get; set; }

        void PlapResponse(IConfiguratorManager configurationManager);
        void ServiceResponse(IConfiguratorManager configurationManager);
        
        /// <summary>
        /// gotoProvider and gotoDisplayName default to false, while gotoControllerUrl must always
        /// be given.
        /// </summary>
        void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false, bool gotoDisplayName = false);
    }
}
