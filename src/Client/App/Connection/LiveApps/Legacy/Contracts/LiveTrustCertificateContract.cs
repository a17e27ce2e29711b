/*
 * Sign-in step tagged "trustCertificate" about one certificate, identified by name and
 * fingerprint, with flags for trusting that certificate and for switching controller.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveTrustCertificateContract : LiveLoginContract {
        [DataMember(Name = "switchController")]
        public bool SwitchController;

        [DataMember(Name = "certificateFingerprint")]
        public string CertificateFingerprint;

        [DataMember(Name = "certificateName")]
        public string CertificateName;

        [DataMember(Name = "trustCertificate")]
        public bool TrustCertificate;

        public override string Type {
            get { return "trustCertificate"; }
        }
    }
}
