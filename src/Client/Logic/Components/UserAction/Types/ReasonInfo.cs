/*
 * Holds the reason text a user entered, which is fixed at construction.
 */
namespace Shared.Client.Logic.Components.UserAction.Types
{
	public class ReasonInfo
	{
		public ReasonInfo(string reasonText)
		{
			UserEnteredReasonText = reasonText;
		}

		public string UserEnteredReasonText { get; private set; }

	}
}
