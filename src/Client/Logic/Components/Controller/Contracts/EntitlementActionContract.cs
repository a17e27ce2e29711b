/*
 * This is one access rule as sent in JSON. Hosts, ports and types arrive as string lists, so ports
 * are not checked as numbers here. A missing list stays null rather than empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One access rule of an entitlement.
    /// </summary>
    public class EntitlementActionContract
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("subtype")]
        public string Subtype { get; set; }

        [JsonProperty("hosts")]
        public List<string> Hosts { get; set; }

        [JsonProperty("ports")]
        public List<string> Ports { get; set; }

        [JsonProperty("types")]
        public List<string> Types { get; set; }
    }
}
