using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of an OTP seed initialization. Type is "Secret", "RadiusChallenge", "Push" or
    /// "Fido2"; anything else means the user already has a seed.
    /// </summary>
    public class OtpInitializationResponseContract
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("secret")]
        public string Secret { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [JsonProperty("responseMessage")]
        public string ResponseMessage { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// Seconds the controller waits for the answer.
        /// </summary>
        [JsonProperty("timeout")]
        public int Timeout { get; set; }

        [JsonProperty("sendPassword")]
        public bool SendPassword { get; set; }

        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("isRegistrationFlow")]
        public bool IsRegistrationFlow { get; set; }
    }
}
