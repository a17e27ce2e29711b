/*
 * OTP seed that holds a secret, a barcode and an auth URL. InitializeAction passes the seed to the
 * handler's seed-information request and then copies the secret and barcode onto the action.
 * ToInfoAction builds that information action from a message the caller supplies.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class SecretOtp : IOtpSeed
	{
		private readonly string _secret;
		private readonly string _barcode;
		private readonly string _otpAuthUrl;

		public SecretOtp(string secret, string barcode, string otpAuthUrl)
		{
			_secret = secret;
			_barcode = barcode;
			_otpAuthUrl = otpAuthUrl;
		}

		public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			handler.RequestOtpSeedInformationAction(this, action);
			action.Secret = _secret;
			action.Barcode = _barcode;
		}

		public void DefaultActionData(OnBoardingOtpAction action)
		{
			// Defaults are set only when a secret exists, so an empty secret leaves the action's
			// current values in place.
			if (!string.IsNullOrEmpty(_secret))
			{
				action.Secret = _secret;
				action.Barcode = _barcode;
				action.OtpAuthUrl = _otpAuthUrl;
			}
		}

		internal OtpSeedInformationAction ToInfoAction(string message)
		{
			return new OtpSeedInformationAction(message, _secret, _barcode, _otpAuthUrl);
		}
	}
}
