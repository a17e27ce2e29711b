using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Tunnel addresses the controller gave the client in an entitlement token.
    /// </summary>
    public class AllocatedIpContract
    {
        [JsonProperty("v4")]
        public string V4 { get; set; }

        [JsonProperty("v6")]
        public string V6 { get; set; }
    }
}
