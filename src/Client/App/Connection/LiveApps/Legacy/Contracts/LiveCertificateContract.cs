/*
 * Certificate selection step of sign-in, tagged "certificate", carrying a list of certificate
 * strings and the index chosen among them.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveCertificateContract : LiveLoginContract {
        [DataMember(Name = "certificates")]
        public string[] Certificates;

        [DataMember(Name = "selectedCertificateIndex")]
        public int SelectedCertificateIndex;

        public override string Type {
            get { return "certificate"; }
        }
    }
}
