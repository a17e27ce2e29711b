using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.TunDriver.Contracts
{
    /// <summary>
    /// The sites and DNS settings handed to a tunnel device in one deployment.
    /// </summary>
    public class VpnDeployment
    {
        [JsonProperty("sites")]
        public List<VpnSite> Sites { get; set; } = new List<VpnSite>();

        [JsonProperty("dnsServers")]
        public List<string> DnsServers { get; set; } = new List<string>();

        [JsonProperty("searchDomains")]
        public List<string> SearchDomains { get; set; } = new List<string>();

        /// <summary>
        /// Sites and DNS servers decide equality; search domains do not.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VpnDeployment other))
            {
                return false;
            }

            return (Sites ?? new List<VpnSite>()).SequenceEqual(other.Sites ?? new List<VpnSite>()) &&
                   (DnsServers ?? new List<string>()).SequenceEqual(other.DnsServers ?? new List<string>());
        }

        public override int GetHashCode()
        {
            return (Sites?.Count ?? 0) * 397 ^ (DnsServers?.Count ?? 0);
        }
    }
}
