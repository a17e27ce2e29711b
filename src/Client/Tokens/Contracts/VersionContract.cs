/*
 * Data contract carrying only a version number under the version key.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
	[DataContract]
	public class VersionContract
	{
		[DataMember(Name = "version")]
		public int Version { get; set; }
	}
}
