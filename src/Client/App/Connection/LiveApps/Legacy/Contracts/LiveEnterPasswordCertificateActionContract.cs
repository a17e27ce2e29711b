/*
 * Remedy action tagged "enterPasswordCertificate" carrying a message. The optional flag sets
 * ShowSuccessfulCheck after the base constructor has stored the message and marked the action as a
 * remedy.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveEnterPasswordCertificateActionContract : LiveRemedyActionContract {
        public override string Type {
            get { return "enterPasswordCertificate"; }
        }

        public LiveEnterPasswordCertificateActionContract(string message, bool showSuccessfulCheck = false) : base(message) {
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
    }
}
