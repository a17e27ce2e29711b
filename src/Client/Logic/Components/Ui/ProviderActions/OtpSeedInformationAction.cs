/*
 * Informs the user of a new OTP seed. The secret, barcode and auth URL are set once in the
 * constructor and cannot change afterwards. CreateContract returns a LiveOtpInformationContract in
 * place of the base system information contract and fills it with these values and the message.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpSeedInformationAction : SystemInformationAction
    {
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl) : base(message)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }

        public string Secret { get; private set; }

        public string Barcode { get; private set; }

        public string OtpAuthUrl { get; private set; }

        internal override LiveSystemInformationContract CreateContract()
        {
            Log.Debug("[Contract: otpInformation]");
            return new LiveOtpInformationContract
            {
                Message = Message,
                Secret = Secret,
                Barcode = Barcode,
                OtpAuthUrl = OtpAuthUrl
            };
        }
    }
}
