using Newtonsoft.Json;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// A device script the controller wants run: its name (also the claim its output goes to),
    /// the checksum of its current version and the arguments to run it with.
    /// </summary>
    public class DeviceScriptChecksumContract
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        [JsonProperty("args")]
        public string Args { get; set; }

        public override string ToString()
        {
            return $"{Name}: {Checksum}";
        }
    }
}
