/*
 * Remedy action tagged "otp" for entering a one-time code. The constructor sets the message, the
 * push and FIDO2 flags, an extra error message and ShowSuccessfulCheck, while Pin is filled in
 * later under "pin".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveOtpActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "otp"; }
        }

        [DataMember(Name = "push")]
        public bool Push { get; set; }

        [DataMember(Name = "fido2")]
        public bool FIDO2 { get; set; }

        [DataMember(Name = "extraErrorMessage")]
        public string ExtraErrorMessage { get; set; }

        /// <summary>
        /// The constructor never sets it, so it stays null until a value arrives.
        /// </summary>
        [DataMember(Name = "pin")]
        public string Pin { get; set; }

        public LiveOtpActionContract(string message, string extraErrorMessage, bool push, bool fido2, bool showSuccessfulCheck = false) : base(message) {
            Push = push;
            FIDO2 = fido2;
            ExtraErrorMessage = extraErrorMessage;
            ShowSuccessfulCheck = showSuccessfulCheck;
        }

        /// <summary>
        /// The PIN is masked, so it does not show up wherever this object is logged.
        /// </summary>
        public override string ToString() {
            // Replaces the base output entirely, so Message, Id and every other field are left out
            // as well, not only the PIN.
            return "Pin: *****";
        }
    }
}
