namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// DisplayName has no DataMember attribute.
    /// </summary>
    public class LiveSetDisplayNameContract : LiveLoginContract {
        public override string Type {
            get { return "setDisplayName"; }
        }

        public string DisplayName { get; set; }
    }
}
