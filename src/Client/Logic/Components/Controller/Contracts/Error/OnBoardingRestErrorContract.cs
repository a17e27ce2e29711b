using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Body of the controller's "precondition failed" answer during on-boarding.
    /// </summary>
    public class OnBoardingRestErrorContract
    {
        [JsonProperty("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonProperty("otpMessage")]
        public string OtpMessage { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
