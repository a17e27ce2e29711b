using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Proof of a client certificate: base64 of the signed data, of the DER certificate and of
    /// the signature.
    /// </summary>
    public class SignedData
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("certificate")]
        public string Certificate { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }
    }
}
