/*
 * Renewal prompt tagged "renewSaml" with a name and a time-left value. The constructor passes an
 * empty message to the base and then clears IsRemedyAction.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveRenewSamlActionContract : LiveRemedyActionContract {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "timeLeft")]
        public int TimeLeft;

        public override string Type {
            get { return "renewSaml"; }
        }

        public LiveRenewSamlActionContract(string name, int timeLeft, bool showSuccessfulCheck = false) : base("") {
            Name = name;
            TimeLeft = timeLeft;
            ShowSuccessfulCheck = showSuccessfulCheck;
            IsRemedyAction = false;
        }

        /// <summary>
        /// Base output plus the name; since the constructor sets Message to "", this gives e.g.
        /// "Message: , Name: n".
        /// </summary>
        public override string ToString() {
            return base.ToString() + ", Name: " + Name;
        }
    }
}
