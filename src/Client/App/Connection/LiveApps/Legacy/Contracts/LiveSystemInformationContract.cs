/*
 * Informational action tagged "systemInformation" that carries a message. It leaves IsRemedyAction
 * false, and subclasses may override its tag.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveSystemInformationContract : LiveActionContract {
        public override string Type {
            get { return "systemInformation"; }
        }

        [DataMember(Name = "message")]
        public string Message;

        public override string ToString() {
            return "Message: " + Message;
        }
    }
}
