using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A certificate sent by the controller (CA, next CA or signed client certificate).
    /// </summary>
    public class CertificateContract
    {
        [JsonProperty("certificate")]
        public string Certificate { get; set; }
    }
}
