/*
 * Binds a site's route lists and routing flag from JSON; SiteInfoContract carries one of these as
 * Routing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Routes of a site.
    /// </summary>
    public class RoutingContract
    {
        [JsonProperty("routes")]
        public List<string> Routes { get; set; }

        /// <summary>
        /// A missing key leaves either list null, not empty.
        /// </summary>
        [JsonProperty("excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonProperty("entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
