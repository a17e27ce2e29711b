/*
 * Describes one service by its name, connection flag and gateway string, with ToString giving e.g.
 * "Name: x, Connected: True, Gateway: y".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveServiceContract {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "connected")]
        public bool Connected;

        [DataMember(Name = "gateway")]
        public string Gateway;

        public override string ToString() {
            return string.Format("Name: {0}, Connected: {1}, Gateway: {2}", Name, Connected, Gateway);
        }
    }
}
