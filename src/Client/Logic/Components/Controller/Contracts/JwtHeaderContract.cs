using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Header of a token; only the compression is read.
    /// </summary>
    public class JwtHeaderContract
    {
        [JsonProperty("zip")]
        public Zip Zip { get; set; }
    }
}
