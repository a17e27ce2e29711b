using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// List of the identity providers offered by the controller.
    /// </summary>
    public class ProviderNamesContract
    {
        [JsonProperty("data")]
        public List<ProviderNameObject> Data { get; set; }
    }
}
