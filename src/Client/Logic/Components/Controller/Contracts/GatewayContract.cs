/*
 * This is one gateway of a site as JSON: host, name and an integer weight, which reads as 0 when
 * the key is absent.
 */
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One gateway of a site.
    /// </summary>
    public class GatewayContract
    {
        [JsonProperty("host")]
        public string Host { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("weight")]
        public int Weight { get; set; }
    }
}
