/*
 * Carries one kind of credential for a password remedy together with the remedy's properties. Each
 * of the three factory methods sets exactly one of Password, SamlToken or SignedData and leaves
 * the other two null.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
	public class EnterPasswordInfo
	{
		public RemedyProperties RemedyProperties { get; set; }
		public string Password { get; set; }
		public string SamlToken { get; set; }
		public SignedData SignedData { get; set; }

		public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
		{
			return new EnterPasswordInfo
			{
				Password = password,
				RemedyProperties = remedyProperties,
			};
		}

		public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
		{
			return new EnterPasswordInfo
			{
				SamlToken = samlToken,
				RemedyProperties = remedyProperties,
			};
		}
		public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
		{
			return new EnterPasswordInfo
			{
				SignedData = signedData,
				RemedyProperties = remedyProperties,
			};
		}

		public override string ToString()
		{
			// Prints only the remedy properties and leaves the credential fields out of the text.
			return $"[ClaimSuffix: '{RemedyProperties}']";
		}
	}
}
