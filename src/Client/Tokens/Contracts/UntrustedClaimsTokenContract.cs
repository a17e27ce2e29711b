/*
 * Serializable wrapper that puts the untrusted claims under the plain key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
	[DataContract]
	public class UntrustedClaimsTokenContract
	{
		[DataMember(Name = "plain")]
		public Dictionary<string, object> Plain { get; set; }
	}
}
