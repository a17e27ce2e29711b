/*
 * Mutable set of client-supplied claims keyed by name, with reasons grouped in a nested string
 * dictionary under the reason key. TokenParser encodes its Plain map for sending, and equality
 * compares the map contents.
 */
using System.Collections.Generic;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
	public class UntrustedClaimsToken
	{
		private const string ReasonNamespaceName = "reason";

		public Dictionary<string, object> Plain { get; }

		public UntrustedClaimsToken()
		{
			Plain = new Dictionary<string, object>();
		}

		/// <summary>
		/// The dictionary is stored by reference, not copied, so the caller's changes show through;
		/// a null map makes the add and remove methods throw.
		/// </summary>
		public UntrustedClaimsToken(Dictionary<string, object> plain)
		{
			Plain = plain;
		}

		public void AddClaim(string claim, object value)
		{
			Plain[claim] = value;
		}

		public void AddClaims(Dictionary<string, object> dict)
		{
			foreach (var keyValuePair in dict)
			{
				AddClaim(keyValuePair.Key, keyValuePair.Value);
			}
		}

		public void AddReasonClaim(string claimSuffix, string value)
		{
			Log.Info($"Reason for '{claimSuffix}' has been entered.");

			Dictionary<string, string> reasons;
			// A value of any other type stored under reason is replaced and lost; for example,
			// AddReasonClaim("vpn", "x") yields Plain["reason"]["vpn"] = "x".
			if (!Plain.ContainsKey(ReasonNamespaceName) || !(Plain[ReasonNamespaceName] is Dictionary<string, string>))
			{
				reasons = new Dictionary<string, string>();
				Plain[ReasonNamespaceName] = reasons;
			}
			else
			{
				reasons = (Dictionary<string, string>)Plain[ReasonNamespaceName];
			}

			// Setting the same suffix again overwrites the earlier reason.
			reasons[claimSuffix] = value;
		}

		public void RemoveClaim(string claimName)
		{
			Plain.Remove(claimName);
		}

		public override string ToString()
		{
			return "[UntrustedClaimsToken: Plain=" + Plain.ToArrayString() + "]";
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var other = obj as UntrustedClaimsToken;
			return other != null && Equals(other);
		}

		protected bool Equals(UntrustedClaimsToken other)
		{
			// Equality compares the contents, and GetHashCode uses the claim count, so equal
			// tokens give equal hash codes.
			return other.Plain.ContentEquals(Plain);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return (Plain != null ? Plain.Count : 0);
			}
		}
	}

}
