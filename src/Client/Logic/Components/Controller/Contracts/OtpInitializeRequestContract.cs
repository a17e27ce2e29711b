using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Request body of an OTP seed initialization.
    /// </summary>
    public class OtpInitializeRequestContract
    {
        [JsonProperty("userPassword")]
        public string UserPassword { get; set; }

        [JsonProperty("providerId")]
        public string ProviderId { get; set; }
    }
}
