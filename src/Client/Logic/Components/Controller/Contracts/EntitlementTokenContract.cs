/*
 * This is the JSON payload of an entitlement token: its id, the allocated v4 and v6 addresses, an
 * expiry kept as text and the list of entitlements. Absent keys stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Payload of an entitlement token.
    /// </summary>
    public class EntitlementTokenContract
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("allocatedIp")]
        public AllocatedIpContract AllocatedIp { get; set; }

        [JsonProperty("expires")]
        public string Expires { get; set; }

        [JsonProperty("entitlements")]
        public List<EntitlementContract> Entitlements { get; set; }
    }
}
