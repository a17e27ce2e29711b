/*
 * Remedy action tagged "reason" whose Reason string is filled in after construction. ToString
 * appends the reason to the base text, e.g. "Message: m, Reason: r".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveReasonActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "reason"; }
        }

        public LiveReasonActionContract(string message, bool showSuccessfulCheck = false) : base(message) {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }

        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        public override string ToString() {
            return base.ToString() + ", Reason: " + Reason;
        }
    }
}
