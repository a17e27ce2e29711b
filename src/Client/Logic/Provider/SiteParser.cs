/*
 * Turns one entitlement token into a Site by copying its site info, allocated IPv4 and IPv6
 * addresses and gateways, and attaching the SPA configuration passed in.
 * SiteStatusProvider.UpdateSiteConfig calls it once per token.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var name = entitlementToken.SiteInfo.Name;
            // Missing route lists become empty lists, so Site receives non-null route collections.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var ipv4 = entitlementToken.EntitlementInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.EntitlementInfo.AllocatedIpv6;
            var gateways = entitlementToken.SiteInfo.Gateways
                .Select(gatewayInfo => new Gateway(
                        gatewayInfo.Name,
                        gatewayInfo.VpndUrl,
                        gatewayInfo.VpnProtocol.ToString().ToLower(),
                        gatewayInfo.Weight)
                ).ToList();

            return new Site(
                name,
                ipv4,
                ipv6,
                gateways,
                entitlementToken.SiteInfo.EntitlementBasedRouting,
                routes,
                excludedRoutes,
                spaConfigWithMode);
        }
    }
}
