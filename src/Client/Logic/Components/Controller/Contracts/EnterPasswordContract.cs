using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Request body of a step-up sign-in with password, SAML response or signed data.
    /// </summary>
    public class EnterPasswordContract
    {
        [JsonProperty("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonProperty("samlResponse")]
        public string SamlResponse { get; set; }

        [JsonProperty("signedData")]
        public SignedData SignedData { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("providerId")]
        public string ProviderId { get; set; }
    }
}
