/*
 * Identity provider choice step, tagged "identityProvider", carrying the available provider names,
 * a default and a selected provider, and a validation error.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveIdentityProviderContract : LiveLoginContract {
        /// <summary>
        /// The field name differs from its wire key: it is read and written as "validationError".
        /// </summary>
        [DataMember(Name = "validationError")]
        public string ValidationErrorMessage;

        [DataMember(Name = "providers")]
        public string[] Providers;

        [DataMember(Name = "defaultProvider")]
        public string DefaultProvider;

        [DataMember(Name = "selectedProvider")]
        public string SelectedProvider;

        public override string Type {
            get { return "identityProvider"; }
        }
    }
}
