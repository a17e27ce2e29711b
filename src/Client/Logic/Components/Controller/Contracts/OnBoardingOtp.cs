using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Second factor sent with an on-boarding sign-in; State echoes a RADIUS challenge.
    /// </summary>
    public class OnBoardingOtp
    {
        [JsonProperty("otp")]
        public string Otp { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }
}
