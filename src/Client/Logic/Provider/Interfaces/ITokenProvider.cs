/*
 * Declares the token provider contract: it holds the claims token and authorization data, tracks a
 * separate TokenValidity for claims and for entitlement tokens, hands out an entitlement token per
 * site, and raises an event with the new value when either token set changes.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void ClaimsTokenUpdated(ClaimsToken claimsToken);
    public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);
    /// <summary>
    /// Implicit values: Valid 0, Expiring 1, Expired 2, NeedsRefresh 3.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        Expiring,
        Expired,
        NeedsRefresh
    }
    public interface ITokenProvider
    {
        event ClaimsTokenUpdated OnClaimsTokenUpdated;
        event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        ClaimsToken ClaimsToken { get; set; }
        AuthorizationData AuthorizationData { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }
        EntitlementToken GetEntitlementToken(string site);
        void UpdateTokenId(string tokenId, int timeLeft);

        int GetRevocationTime(string tokenId);

        void CleanUp();
    }
}
