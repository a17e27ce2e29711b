/*
 * Data contract for reporting a disconnected gateway by site and gateway id. Every instance
 * carries the same fixed "staticid" value under the "id" member.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public class DisconnectedGateway
    {
        [DataMember(Name = "id")] public readonly string ConfigId;

        [DataMember(Name = "site-id")] public readonly string SiteId;

        [DataMember(Name = "gw-id")] public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
