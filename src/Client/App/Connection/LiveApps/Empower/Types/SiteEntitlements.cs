/*
 * Pairs a site id with the list of entitlement entries for that site; both are set once in the
 * constructor and are read-only from outside.
 */
using System.Collections.Generic;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public class SiteEntitlements
    {
        public string SiteId { get; private set; }
        public List<LiveEntitlementEntryContract> Entitlements { get; private set; }

        public SiteEntitlements(string siteId, List<LiveEntitlementEntryContract> entitlements)
        {
            SiteId = siteId;
            Entitlements = entitlements;
        }
    }
}
