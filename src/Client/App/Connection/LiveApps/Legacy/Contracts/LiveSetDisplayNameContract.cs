using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Display name step; the name travels both ways as "displayName".
    /// </summary>
    public class LiveSetDisplayNameContract : LiveLoginContract {
        public override string Type {
            get { return "setDisplayName"; }
        }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }
    }
}
