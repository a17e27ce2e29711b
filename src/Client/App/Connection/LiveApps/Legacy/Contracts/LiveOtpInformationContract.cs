/*
 * System information item tagged "otpInformation" that adds a secret, a barcode and an otpauth URL
 * to the inherited message; the inherited ToString still prints only the message.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class LiveOtpInformationContract : LiveSystemInformationContract {
        [DataMember(Name = "secret")]
        public string Secret;

        [DataMember(Name = "barcode")]
        public string Barcode;

        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl;

        public override string Type {
            get { return "otpInformation"; }
        }
    }
}
