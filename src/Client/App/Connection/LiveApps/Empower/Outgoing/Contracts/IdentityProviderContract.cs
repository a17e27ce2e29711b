/*
 * Serializable identity provider names: the full list plus the default and selected entries.
 * GetIdpSetting fills each from GetName values.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class IdentityProviderContract
    {
        [DataMember(Name = "providers")]
        public string[] Providers;

        [DataMember(Name = "defaultProvider")]
        public string DefaultProvider;

        [DataMember(Name = "selectedProvider")]
        public string SelectedProvider;
    }
}
