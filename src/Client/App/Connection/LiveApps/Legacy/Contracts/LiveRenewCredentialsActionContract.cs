/*
 * Renewal prompt tagged "renewCredentials" with a name, a time-left value and a password. Like the
 * other renew contracts, it clears IsRemedyAction after the base constructor has set it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveRenewCredentialsActionContract : LiveRemedyActionContract {
        [DataMember(Name = "name")]
        public string Name;

        /// <summary>
        /// The wire key is the capitalised "Password", unlike the lowercase keys used elsewhere.
        /// </summary>
        [DataMember(Name = "Password")]
        public string Password;

        [DataMember(Name = "timeLeft")]
        public int TimeLeft;

        public override string Type {
            get { return "renewCredentials"; }
        }

        public LiveRenewCredentialsActionContract(string name, int timeLeft, bool showSuccessfulCheck = false) : base("") {
            TimeLeft = timeLeft;
            Name = name;
            ShowSuccessfulCheck = showSuccessfulCheck;
            IsRemedyAction = false;
        }
    }
}
