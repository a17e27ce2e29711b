using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.TunDriver.Contracts
{
    /// <summary>
    /// Converts between the client's site configuration and status types and the tunnel device's
    /// deployment and per-site reports.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        /// <summary>
        /// Gateway port used when the gateway address carries none.
        /// </summary>
        private const int DefaultGatewayPort = 443;

        /// <summary>
        /// Builds the status entry of one site, keyed by site name, from a tunnel device report.
        /// The TLS error is mapped to the tunnel driver error code that the status provider reads.
        /// </summary>
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gwid, string gwhost,
            string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            var siteStatus = new SiteStatus
            {
                GatewayName = gwid,
                Host = gwhost,
                Ip = gwip,
                Status = ToStatusText(status),
                Error = error == SslErrorCode.NO_ERROR ? null : error.ToString(),
                ErrorCode = (int) ToTunDriverError(error),
                ProtocolVersion = protocolVersion
            };

            return new Dictionary<string, SiteStatus> { { site, siteStatus } };
        }

        /// <summary>
        /// Builds the deployment for a tunnel device from the site configuration. The certificate
        /// and CA travel beside the deployment, not in it.
        /// </summary>
        public static VpnDeployment ToDeployment(SiteConfig siteConfig)
        {
            return new VpnDeployment
            {
                Sites = siteConfig.Sites.Select(site => new VpnSite(site.Id,
                        site.AllocatedIpv4,
                        site.AllocatedIpv6,
                        site.Routes ?? new List<string>(),
                        (site.Gateways ?? new List<Gateway.Types.Gateway>()).Select(ToVpnGateway).ToList(),
                        site.ExcludedRoutes ?? new List<string>(),
                        site.SpaConfigWithMode,
                        site.EntitlementBasedRouting))
                    .ToList(),
                DnsServers = siteConfig.DnsServers ?? new List<string>(),
                SearchDomains = siteConfig.DnsSearchDomains ?? new List<string>()
            };
        }

        private static string ToStatusText(TunSiteStatus status)
        {
            switch (status)
            {
                case TunSiteStatus.Up:
                    return "up";
                case TunSiteStatus.Connected:
                    return "connected";
                default:
                    return "disconnected";
            }
        }

        private static TunDriverError ToTunDriverError(SslErrorCode error)
        {
            switch (error)
            {
                case SslErrorCode.NO_ERROR:
                    return TunDriverError.None;
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                    return TunDriverError.BadCertificate;
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return TunDriverError.BadServerCertificate;
                default:
                    return TunDriverError.Unknown;
            }
        }

        /// <summary>
        /// The address is "host", "host:port", "[ipv6]" or "[ipv6]:port"; a bare IPv6 address
        /// (more than one ':') has no port.
        /// </summary>
        private static VpnGateway ToVpnGateway(Gateway.Types.Gateway gateway)
        {
            var host = gateway.Address ?? "";
            var port = DefaultGatewayPort;

            if (host.StartsWith("["))
            {
                var end = host.IndexOf(']');
                if (end > 0)
                {
                    var rest = host.Substring(end + 1);
                    host = host.Substring(1, end - 1);
                    if (rest.StartsWith(":") && int.TryParse(rest.Substring(1), out var bracketPort))
                    {
                        port = bracketPort;
                    }
                }
            }
            else if (host.Count(c => c == ':') == 1)
            {
                var colon = host.IndexOf(':');
                if (int.TryParse(host.Substring(colon + 1), out var hostPort))
                {
                    port = hostPort;
                }

                host = host.Substring(0, colon);
            }

            return new VpnGateway
            {
                Id = gateway.Id,
                Hostname = host,
                Port = port,
                Protocol = gateway.Protocol ?? "tls",
                Weight = gateway.Weight
            };
        }
    }
}
