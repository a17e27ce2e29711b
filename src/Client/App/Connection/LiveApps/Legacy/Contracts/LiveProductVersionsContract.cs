/*
 * Holds the client version string under "client"; ToString prints it as "Client: " followed by the
 * value.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveProductVersionsContract {
        [DataMember(Name = "client")]
        public string Client;

        public override string ToString() {
            return "Client: " + Client;
        }
    }
}
