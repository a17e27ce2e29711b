/*
 * Result of setting up an OTP seed: it holds either an error message, or a secret and barcode,
 * depending on which constructor was used.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class OtpSeedInformation
	{
		public OtpSeedInformation(string errorMessage)
		{
			ErrorMessage = errorMessage;
		}
		public OtpSeedInformation(string secret, string barcode)
		{
			Secret = secret;
			Barcode = barcode;
		}

		public string ErrorMessage { get; private set; }
		public string Secret { get; private set; }
		public string Barcode { get; private set; }
	}
}
