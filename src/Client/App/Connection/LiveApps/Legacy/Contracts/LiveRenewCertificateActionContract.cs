/*
 * Renewal prompt tagged "renewCertificate" that carries a name and a time-left integer. It derives
 * from the remedy base, but its constructor clears the remedy flag.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveRenewCertificateActionContract : LiveRemedyActionContract {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "timeLeft")]
        public int TimeLeft;

        public override string Type {
            get { return "renewCertificate"; }
        }

        public LiveRenewCertificateActionContract(string name, int timeleft, bool showSuccessfulCheck = false) : base("") {
            Name = name;
            TimeLeft = timeleft;
            ShowSuccessfulCheck = showSuccessfulCheck;
            // This has to run after the base constructor, which has just set IsRemedyAction to
            // true; the assignment here overrides that value.
            IsRemedyAction = false;
        }

        public override string ToString() {
            return base.ToString() + ", Name: " + Name;
        }
    }
}
