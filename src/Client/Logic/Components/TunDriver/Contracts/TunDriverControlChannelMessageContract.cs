using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.TunDriver.Contracts
{
    /// <summary>
    /// One control channel message for the gateway of a site, carried through the tunnel driver in
    /// both directions. SiteId is the site name; Message is the JSON-RPC message as a JSON object.
    /// </summary>
    public class TunDriverControlChannelMessageContract
    {
        [JsonProperty("siteId")]
        public string SiteId { get; set; }

        [JsonProperty("message")]
        public object Message { get; set; }
    }
}
