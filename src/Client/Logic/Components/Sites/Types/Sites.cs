/*
 * Holds per-site connection status keyed by string. SiteStatus carries one site's gateway, host,
 * address and error fields as read from serialized data, and turns the raw status text into a
 * SiteState.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class Sites
    {
        /// <summary>
        /// The parameterless constructor starts with an empty dictionary; the other assigns the
        /// given dictionary reference directly.
        /// </summary>
        public Dictionary<string, SiteStatus> Statuses { get; set; }

        public Sites()
        {
            Statuses = new Dictionary<string, SiteStatus>();
        }

        public Sites(Dictionary<string, SiteStatus> statuses)
        {
            Statuses = statuses;
        }
    }

    [DataContract]
    public class SiteStatus
    {
        [DataMember(Name = "gw-id")]
        public string GatewayName { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "code")]
        public int ErrorCode { get; set; }

        [DataMember(Name = "protocol-version")]
        public int ProtocolVersion { get; set; }

        public SiteState SiteState
        {
            get
            {
                // Matching is exact and case-sensitive: "up" and "connected" map to their own
                // states, and any other text, including null or "Up", yields Disconnected.
                switch (Status)
                {
                    case "up":
                        return Types.SiteState.Up;
                    case "connected":
                        return Types.SiteState.Connected;
                    default:
                        return Types.SiteState.Disconnected;
                }
            }
        }

        public override string ToString()
        {
            // Prints the derived SiteState alongside the raw Status text.
            return $"GatewayName: {GatewayName}, Host: {Host}, Ip: {Ip}, Status: {Status}, Error: {Error}, ErrorCode: {ErrorCode}, SiteState: {SiteState}";
        }
    }
}
