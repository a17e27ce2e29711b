/*
 * Binds one site entry of the authorization answer from JSON, nesting a RoutingContract and a list
 * of GatewayContract items; it holds data only and checks nothing itself.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One site of the authorization answer, with its entitlement token.
    /// </summary>
    public class SiteInfoContract
    {
        [JsonProperty("entitlementToken")]
        public string EntitlementToken { get; set; }

        [JsonProperty("siteName")]
        public string SiteName { get; set; }

        [JsonProperty("siteId")]
        public string SiteId { get; set; }

        /// <summary>
        /// Both versions are plain ints, so a missing key reads as 0.
        /// </summary>
        [JsonProperty("tokenVersion")]
        public int TokenVersion { get; set; }

        [JsonProperty("apiVersion")]
        public int ApiVersion { get; set; }

        [JsonProperty("routing")]
        public RoutingContract Routing { get; set; }

        /// <summary>
        /// Null when the key is absent, so readers cannot count on an empty list.
        /// </summary>
        [JsonProperty("gateways")]
        public List<GatewayContract> Gateways { get; set; }

        /// <summary>
        /// "DTLS", anything else means TLS.
        /// </summary>
        [JsonProperty("vpnProtocol")]
        public string VpnProtocol { get; set; }

        [JsonProperty("spaKey")]
        public string SpaKey { get; set; }
    }
}
