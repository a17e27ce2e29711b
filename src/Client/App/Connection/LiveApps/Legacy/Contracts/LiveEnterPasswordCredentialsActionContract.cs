/*
 * Remedy action tagged "enterPasswordCredentials": a message, a ShowSuccessfulCheck flag set by
 * the constructor, and a password sent under "password".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveEnterPasswordCredentialsActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "enterPasswordCredentials"; }
        }

        public LiveEnterPasswordCredentialsActionContract(string message, bool showSuccessfulCheck = false) :
            base(message) {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned; the inherited ToString
        /// prints only Message.
        /// </summary>
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
