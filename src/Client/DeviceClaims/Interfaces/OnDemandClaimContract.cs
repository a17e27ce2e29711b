using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// A device check the controller asks for. Command is e.g. "fileExists" or "processRunning";
    /// Parameters holds "path" or "name". The answer is added as claim ClaimName.
    /// </summary>
    public class OnDemandClaimContract
    {
        [JsonProperty("claimName")]
        public string ClaimName { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; }

        public override string ToString()
        {
            return $"{ClaimName}: {Command}";
        }
    }
}
