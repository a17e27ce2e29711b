/*
 * Wire shape for an auth token bundle, with camel-case JSON member names.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
	[DataContract]
	public class AuthTokenContract
	{
		[DataMember(Name = "claimsToken")]
		public string ClaimsToken { get; set; }

		/// <summary>
		/// EmitDefaultValue false leaves these members out when null, and leaves Version out when
		/// it is 0.
		/// </summary>
		[DataMember(Name = "entitlementToken", EmitDefaultValue = false)]
		public string EntitlementToken { get; set; }

		[DataMember(Name = "untrustedClaimsToken", EmitDefaultValue = false)]
		public string UntrustedClaimsToken { get; set; }

		[DataMember(Name = "version", EmitDefaultValue = false)]
		public int Version { get; set; }
	}
}
