using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Signed-in user.
    /// </summary>
    [DataContract]
    public class LiveUserContract {
        [DataMember(Name = "name")]
        public string Name;

        public override string ToString() {
            return "Name: " + Name;
        }
    }
}
