/*
 * Top-level serializable model sent to the app. It holds the current view name, view-specific data
 * as an untyped object, the app settings and the tun service settings, all written even when null.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class SetModelContract
    {
        [DataMember(Name = "view")]
        public string View;

        [DataMember(Name = "viewData")]
        public object ViewData;

        [DataMember(Name = "appSettings")]
        public AppSettingsDataContract AppSettings;

        [DataMember(Name = "tunSettings")]
        public LiveTunServiceContract TunServiceSettings;
    }
}
