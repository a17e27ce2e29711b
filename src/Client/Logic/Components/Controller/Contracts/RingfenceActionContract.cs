/*
 * Carries one action of a ringfence rule as plain JSON-bound properties with no logic;
 * RingfenceRuleContract lists these under Actions.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One firewall action of a ringfence rule.
    /// </summary>
    public class RingfenceActionContract
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// Hosts, ports and types are kept as lists of strings exactly as sent; a missing key
        /// leaves the list null rather than empty.
        /// </summary>
        [JsonProperty("hosts")]
        public List<string> Hosts { get; set; }

        [JsonProperty("ports")]
        public List<string> Ports { get; set; }

        [JsonProperty("types")]
        public List<string> Types { get; set; }
    }
}
