using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Password expiry warning; both texts are shown as sent.
    /// </summary>
    public class PasswordWarningContract
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("expires")]
        public string Expires { get; set; }
    }
}
