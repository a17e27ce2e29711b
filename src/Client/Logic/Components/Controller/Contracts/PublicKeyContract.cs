using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Public key the controller signs into the client certificate.
    /// </summary>
    public class PublicKeyContract
    {
        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }
    }
}
