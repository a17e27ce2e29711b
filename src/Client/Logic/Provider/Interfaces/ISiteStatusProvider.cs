/*
 * Declares the site status contract: the current SiteConfig and Sites, a read-only FIPS flag, and
 * events for config changes and for connect and disconnect of a site's VPN daemon, each keyed by
 * site id. Disconnected gateways pass through a queue that is filled by AddDisconnectedSites and
 * drained by PopDisconnectedSites. The provider is disposable.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// None is explicitly 0 and the rest count up from it, so IllegalParameter is 1,
    /// CertificateExpired 5, BadServerCertificate 8 and Unknown 12; inserting a member in the
    /// middle renumbers every later one.
    /// </summary>
    public enum TunDriverError
    {
        None = 0,
        IllegalParameter,
        NoSuchVpnName,
        InvalidRequest,
        NoSuchMethod,
        CertificateExpired,
        CertificateRevoked,
        BadCertificate,
        BadServerCertificate,
        IpAddressChanged,
        SuspendedResumed,
        IntegrityCheckFailed,
        Unknown
    }

    public delegate void SiteConfigUpdated(SiteConfig siteConfig);

    public delegate void SiteStatusesUpdated(Dictionary<string, SiteStatus> siteStatuses);

    public delegate void FipsEnabledUpdated();

    public delegate void VpndDisconnectedDelegate(string siteId);

    public delegate void VpndConnectedDelegate(string siteId);

    public interface ISiteStatusProvider : IDisposable
    {
        event SiteConfigUpdated OnSiteConfigUpdated;

        event VpndDisconnectedDelegate OnVpndDisconnected;

        event VpndConnectedDelegate OnVpndConnected;

        SiteConfig SiteConfig { get; set; }
        Sites Sites { get; set; }
        event FipsEnabledUpdated OnFipsEnabledUpdated;
        /// <summary>
        /// Read-only here; OnFipsEnabledUpdated carries no value, so handlers re-read this property
        /// after the event.
        /// </summary>
        bool FipsEnabled { get; }

        /// <summary>
        /// Disconnected gateways are queued here; PopDisconnectedSites hands them back and empties
        /// the queue.
        /// </summary>
        void AddDisconnectedSites(DisconnectedGateway disconnectedGateway);

        List<DisconnectedGateway> PopDisconnectedSites();

        /// <summary>
        /// Set when the site configuration has changes that are not deployed yet.
        /// </summary>
        bool HasChangesToDeploy { set; }

        bool WaitForTokenReAuthentication();
    }
}
