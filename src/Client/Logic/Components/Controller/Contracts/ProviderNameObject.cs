/*
 * Maps one entry of the controller's provider list from JSON through Newtonsoft attributes, with
 * no logic of its own; ProviderNamesContract holds a list of these under Data.
 */
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One identity provider offered by the controller.
    /// </summary>
    public class ProviderNameObject
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// A missing "default" key leaves this false.
        /// </summary>
        [JsonProperty("default")]
        public bool Default { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("redirectUrl")]
        public string RedirectUrl { get; set; }
    }
}
