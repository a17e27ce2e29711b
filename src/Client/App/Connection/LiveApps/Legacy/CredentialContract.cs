/*
 * Serializes login credentials under the lower-case member names username, password and
 * providerName.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy
{
	[DataContract]
	internal class CredentialContract
	{
		[DataMember(Name = "username")]
		public string Username { get; set; }

		[DataMember(Name = "password")]
		public string Password { get; set; }

		[DataMember(Name = "providerName")]
		public string ProviderName { get; set; }
	}
}
