/*
 * Immutable value for the token id, allocated addresses and expiry decoded from an entitlement
 * token.
 */
using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Contains info from a decoded and decompressed entitlement token (JWS).
    /// </summary>
    public struct EntitlementTokenInfo
    {
        public string TokenId { get; }
        public string AllocatedIpv4 { get; }
        public string AllocatedIpv6 { get; }
        public DateTime ExpirationTime { get; }

        /// <summary>
        /// The addresses are stored as given, with no parsing or checks; expires arrives already
        /// parsed as a DateTime.
        /// </summary>
        public EntitlementTokenInfo(string tokenId, string allocatedIpv4, string allocatedIpv6, DateTime expires)
        {
            TokenId = tokenId;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            ExpirationTime = expires;
        }

        /// <summary>
        /// Formats every field for log lines.
        /// </summary>
        public override string ToString()
        {
            return $"TokenId: {TokenId}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, ExpirationTime: {ExpirationTime}";
        }
    }
}
