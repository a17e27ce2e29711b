/*
 * Connected can only be set from inside the assembly, while the IPv4 and IPv6 tunnel addresses are
 * public string properties sent as "tunIp4" and "tunIp6".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts {
    /// <summary>
    /// Tunnel state.
    /// </summary>
    [DataContract]
    public class LiveTunServiceContract {
        [DataMember(Name = "connected")]
        public bool Connected { get; internal set; }

        [DataMember(Name = "tunIp4")]
        public string TunIp4 { get; set; }

        [DataMember(Name = "tunIp6")]
        public string TunIp6 { get; set; }
    }
}
