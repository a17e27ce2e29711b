/*
 * This is the JSON payload of a claims token. Expires stays as the text sent, with no date parsing
 * here, and PlainClaims takes any JSON value per key, so entries may be strings, numbers or nested
 * structures.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Payload of a claims token.
    /// </summary>
    public class ClaimsTokenContract
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("distinguishedName")]
        public string DistinguishedName { get; set; }

        [JsonProperty("expires")]
        public string Expires { get; set; }

        [JsonProperty("plainClaims")]
        public Dictionary<string, object> PlainClaims { get; set; }
    }
}
