using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One-time password answering a RADIUS challenge, whose state is sent back.
    /// </summary>
    public class RadiusOtpContract : OtpContract
    {
        [JsonProperty("state")]
        public string State { get; set; }
    }
}
