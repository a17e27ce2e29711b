using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class RadiusChallenge : OtpSeedWithTimeout
	{
		public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";
		private string ResponseMessage { get; }
		public string State { get; }

		public RadiusChallenge(string responseMessage, string state, int timeout)
		{
			ResponseMessage = responseMessage;
			State = state;
			Timeout = timeout;
		}

		/// <summary>
		/// Copies the challenge state onto the action so the answer can be tied to this challenge.
		/// </summary>
		public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
		{
			action.RadiusState = State;
			action.Timeout = Timeout;
			handler.RequestNewInput(action);
		}
		public override void DefaultActionData(OnBoardingOtpAction action)
		{
		}

		/// <summary>
		/// Replaces the %RADIUS_MESSAGE% placeholder by using the seed as info source.
		/// If the seed does not support that it sets an empty string instead.
		/// 
		/// Also replaces linebreaks in the string, so that it will look ok in html.
		/// </summary>
		/// <param name="message">The message where an %RADIUS_MESSAGE% part is located</param>
		/// <param name="seed">The seed with the RADIUS_MESSAGE inside (hopefully)</param>
		/// <returns>A message that is without the %RADIUS_MESSAGE%</returns>
		public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
		{
			// "\r\n" must be replaced first. Otherwise one CRLF would become two breaks, for
			// example "a\r\nb" would turn into "a<br/><br/>b". A non-challenge seed or a null
			// message becomes an empty string. A null message argument throws.
			return message.Replace(RadiusMessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
		}
	}
}
