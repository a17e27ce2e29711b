/*
 * Contract for an OTP seed: how it prepares an OTP action and how it fills onboarding defaults.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public interface IOtpSeed
	{
		void InitializeAction(OtpAction action, OtpRemedyHandler handler);
		void DefaultActionData(OnBoardingOtpAction action);
	}
}
