using Newtonsoft.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// A downloaded device script: base64 content, compressed as Zip says.
    /// </summary>
    public class DeviceScriptFileContract
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("zip")]
        public Zip Zip { get; set; }
    }
}
