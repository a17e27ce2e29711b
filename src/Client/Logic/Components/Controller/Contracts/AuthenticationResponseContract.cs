/*
 * This is the JSON shape of the controller's authentication answer, with each property bound by
 * Newtonsoft to its camelCase key. Keys missing from the body leave strings, lists and the
 * password warning null, booleans false and the timeout 0.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of the controller to every authentication request.
    /// </summary>
    public class AuthenticationResponseContract
    {
        /// <summary>
        /// The token arrives as text. AuthenticationResponse holds the same token as a ClaimsToken
        /// object.
        /// </summary>
        [JsonProperty("claimsToken")]
        public string ClaimsToken { get; set; }

        /// <summary>
        /// A missing key leaves this null. RunDeviceClaimsUpdate takes lists of these same types
        /// and treats null as empty.
        /// </summary>
        [JsonProperty("onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }

        [JsonProperty("deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

        [JsonProperty("onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        [JsonProperty("dnsServers")]
        public List<string> DnsServers { get; set; }

        [JsonProperty("dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }

        /// <summary>
        /// A missing key reads as false.
        /// </summary>
        [JsonProperty("fipsEnabled")]
        public bool FipsEnabled { get; set; }

        [JsonProperty("blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }

        [JsonProperty("passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }

        /// <summary>
        /// 0 turns the idle sign-out off.
        /// </summary>
        [JsonProperty("inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }
    }
}
