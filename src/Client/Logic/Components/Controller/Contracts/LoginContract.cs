/*
 * This is the request body shared by the authentication routes, with each property bound to a
 * camelCase JSON key. A caller fills only the fields its provider needs, for example username and
 * password or a SAML response or signed data, along with the device identity.
 */
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Request body of the authentication routes; which fields are set depends on the provider.
    /// </summary>
    public class LoginContract
    {
        [JsonProperty("providerName")]
        public string ProviderName { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        /// <summary>
        /// The C# name is all caps, but the attribute still sends it as "samlResponse".
        /// </summary>
        [JsonProperty("samlResponse")]
        public string SAMLResponse { get; set; }

        [JsonProperty("signedData")]
        public SignedData SignedData { get; set; }

        /// <summary>
        /// This carries the same name as the cookie returned in the authentication answer.
        /// </summary>
        [JsonProperty("onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [JsonProperty("otp")]
        public OnBoardingOtp Otp { get; set; }
    }
}
