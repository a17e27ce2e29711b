using System;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Request body of a step-up sign-in with a one-time password.
    /// </summary>
    public class OtpContract
    {
        [JsonProperty("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonProperty("otp")]
        public string Otp { get; set; }

        [JsonProperty("providerId")]
        public Guid ProviderId { get; set; }
    }
}
