using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of the controller to the authorization request: one entry per site plus the
    /// device-wide settings.
    /// </summary>
    public class AuthorizationResponseContract
    {
        [JsonProperty("sites")]
        public List<SiteInfoContract> Sites { get; set; }

        [JsonProperty("ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }

        [JsonProperty("deviceRingfence")]
        public bool DeviceRingfence { get; set; }

        [JsonProperty("tamperProofing")]
        public bool TamperProofing { get; set; }

        [JsonProperty("clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }

        [JsonProperty("messageOfTheDay")]
        public string MessageOfTheDay { get; set; }
    }
}
