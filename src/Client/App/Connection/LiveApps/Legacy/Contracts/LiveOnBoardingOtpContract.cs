/*
 * One-time-password onboarding step, tagged "onBoardingOtp". It carries the setup material
 * (secret, barcode and otpauth URL), the entered code, error and extra messages, and flags for
 * push, FIDO2, FIDO2 registration and waiting on a push. The four-argument constructor fills only
 * the message and the setup material and leaves the other fields at their defaults. The inherited
 * ToString prints none of these values.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    public class LiveOnBoardingOtpContract : LiveLoginContract {
        public override string Type {
            get { return "onBoardingOtp"; }
        }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "pinErrorMessage")]
        public string PinErrorMessage { get; set; }

        [DataMember(Name = "extraMessage")]
        public string ExtraMessage { get; set; }

        [DataMember(Name = "push")]
        public bool Push { get; set; }

        [DataMember(Name = "fido2")]
        public bool FIDO2 { get; set; }

        [DataMember(Name = "isFIDO2RegistrationFlow")]
        public bool IsFIDO2RegistrationFlow { get; set; }

        [DataMember(Name = "waitingPush")]
        public bool WaitingPush { get; set; }

        /// <summary>
        /// Leaves everything at its defaults; it has to be declared explicitly because the
        /// four-argument constructor removes the implicit parameterless one.
        /// </summary>
        public LiveOnBoardingOtpContract() {
        }

        public LiveOnBoardingOtpContract(string message, string secret, string barcode, string otpAuthUrl) {
            Message = message;
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }
    }
}
