/*
 * Describes a status snapshot: a state name, a completeness flag and two nested token holders. One
 * holder keeps an array of entitlement tokens and the other keeps a single claims token string.
 * Each class overrides ToString to build a readable line from its own members.
 */
using System.Runtime.Serialization;

using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    [DataContract]
    public class EntitlementTokensContract {
        [DataMember(Name = "tokens")]
        public string[] Tokens { get; set; }

        public override string ToString() {
            // Tokens is an array here, so it goes through the ToArrayString extension instead of
            // plain concatenation.
            return "Tokens: " + Tokens.ToArrayString();
        }
    }

    [DataContract]
    public class ClaimsTokenContract {
        /// <summary>
        /// A single string despite sharing the "tokens" key with the array in
        /// EntitlementTokensContract.
        /// </summary>
        [DataMember(Name = "tokens")]
        public string Tokens { get; set; }

        public override string ToString() {
            return "Tokens: " + Tokens;
        }
    }

    [DataContract]
    public class LiveAppStatusContract {
        [DataMember(Name = "stateName")]
        public string StateName { get; set; }

        [DataMember(Name = "entitlementTokens")]
        public EntitlementTokensContract EntitlementTokens { get; set; }

        [DataMember(Name = "claimsToken")]
        public ClaimsTokenContract ClaimsToken { get; set; }

        [DataMember(Name = "isComplete")]
        public bool IsComplete { get; set; }

        public override string ToString() {
            // string.Format calls each nested contract's ToString, and a null nested object
            // formats as an empty string.
            return string.Format("StateName: {0}, EntitlementTokens: {1}, ClaimsToken: {2}, IsComplete: {3}", StateName, EntitlementTokens, ClaimsToken, IsComplete);
        }
    }
}
