/*
 * Serializable payload that bundles lists of sites, user actions and app shortcuts with a profile.
 * Every member is written even when null, Profile included, since EmitDefaultValue = true is the
 * default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class ConnectedDataContract
    {
        [DataMember(Name = "sites")]
        public List<SitesDataContract> Sites;

        [DataMember(Name = "userActions")]
        public List<UserActionDataContract> UserActions;

        [DataMember(Name = "appShortcuts")]
        public List<AppShortcutDataContract> AppShortcuts;

        [DataMember(Name = "profile", EmitDefaultValue = true)]
        public ProfileContract Profile;
    }
}
