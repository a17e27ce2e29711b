using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A named ringfence rule of the device.
    /// </summary>
    public class RingfenceRuleContract
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("actions")]
        public List<RingfenceActionContract> Actions { get; set; }
    }
}
