/*
 * Bundles a raw entitlement token string with the entitlement, site and UI details that
 * TokenParser derives from it.
 */
using Shared.Client.App.Connection;

namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public EntitlementToken(string rawToken, EntitlementTokenInfo entitlementInfo, SiteInfo siteInfo, LiveEntitlementsInfo uiInfo)
        {
            Raw = rawToken;
            EntitlementInfo = entitlementInfo;
            SiteInfo = siteInfo;
            UiInfo = uiInfo;
        }

        /// <summary>
        /// Raw keeps the encoded token text as received in the site entry.
        /// </summary>
        public string Raw { get; private set; }

        public EntitlementTokenInfo EntitlementInfo { get; }

        public SiteInfo SiteInfo { get; }

        public LiveEntitlementsInfo UiInfo { get; }

        /// <summary>
        /// Site and UI details are left out of this text.
        /// </summary>
        public override string ToString()
        {
            return $"RawToken: {Raw}, EntitlementInfo: {EntitlementInfo}";
        }
    }
}
