/*
 * Abstract base shared by the sign-in step contracts. It adds fields common to every step to
 * LiveActionContract, such as navigation requests, the typed controller URL and whether
 * authentication is running. Unlike the remedy base, it leaves IsRemedyAction at false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Common fields for every sign-in step.
    /// </summary>
    public abstract class LiveLoginContract : LiveActionContract {
        /// <summary>
        /// Protected and empty, so only subclasses construct it and every field starts at its
        /// default.
        /// </summary>
        protected LiveLoginContract() {
        }

        [DataMember(Name = "gotoControllerUrl")]
        public bool GotoControllerUrl;

        [DataMember(Name = "gotoProvider")]
        public bool GotoProvider;

        [DataMember(Name = "wizardEnabled")]
        public bool WizardEnabled;

        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName;

        [DataMember(Name = "inputtedControllerUrl")]
        public string InputtedControllerUrl;

        [DataMember(Name = "authenticating")]
        public bool Authenticating;
    }
}
