/*
 * Seed with no data of its own: it only requests new input for the action and leaves onboarding
 * data untouched.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class NoSeed : IOtpSeed
	{
		public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			handler.RequestNewInput(action);
		}

		public void DefaultActionData(OnBoardingOtpAction action)
		{
		}
	}
}
