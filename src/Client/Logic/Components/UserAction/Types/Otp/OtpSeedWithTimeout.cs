/*
 * Base for seeds that carry a timeout, which subclasses set in their constructors and copy onto
 * the action.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public abstract class OtpSeedWithTimeout : IOtpSeed
	{
		public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);
		public abstract void DefaultActionData(OnBoardingOtpAction action);

		public int Timeout { get; protected set; }
	}
}
