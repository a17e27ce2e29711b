using System;
using System.Runtime.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// One gateway of a deployed site. The health and dead-time fields are kept at run time by the
    /// site that connects through it and are not part of the deployment JSON.
    /// </summary>
    [DataContract]
    public class VpnGateway
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        /// <summary>
        /// "tls" or "dtls".
        /// </summary>
        [DataMember(Name = "protocol")]
        public string Protocol { get; set; }

        [DataMember(Name = "weight")]
        public int Weight { get; set; }

        public DateTime DeadAt { get; set; } = DateTime.MinValue;

        public uint AppsTotal { get; set; }

        public uint AppsUnhealthy { get; set; }

        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;

        public override string ToString()
        {
            return $"Id: {Id}, Hostname: {Hostname}, Port: {Port}, Protocol: {Protocol}, Weight: {Weight}";
        }
    }
}
