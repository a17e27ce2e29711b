/*
 * Remedy action tagged "client_new_update" with an update state and a link. The constructor passes
 * an empty message, so Message is "" rather than null.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveNewClientUpdateContract : LiveRemedyActionContract {
        [DataMember(Name = "updateState")]
        public string UpdateState;

        [DataMember(Name = "updateLink")]
        public string UpdateLink;

        public override string Type {
            get { return "client_new_update"; }
        }

        public LiveNewClientUpdateContract() : base("") {
        }
    }
}
