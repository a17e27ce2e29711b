/*
 * Push OTP seed. It copies its timeout and send-password flag onto the action and marks the action
 * as push and processing. It then starts the handler's OTP task and requests new input.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class PushOtp : OtpSeedWithTimeout
	{
		public bool SendPassword { get; }

		public PushOtp(bool sendPassword, int timeout)
		{
			SendPassword = sendPassword;
			Timeout = timeout;
		}

		public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			action.Timeout = Timeout;
			action.SendPassword = SendPassword;
			action.Push = true;
			action.Processing = true;

			handler.StartOtpTask(action);
			handler.RequestNewInput(action);
		}

		public override void DefaultActionData(OnBoardingOtpAction action)
		{
		}
	}
}
