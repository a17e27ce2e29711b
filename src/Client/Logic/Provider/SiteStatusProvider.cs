/*
 * Builds the site configuration that subscribers receive and reacts to the site statuses assigned
 * back to it. Events from the controller API, the token provider and the certificate provider
 * trigger UpdateSiteConfig, which assembles sites, controller addresses, ringfence rules, DNS
 * settings and certificates into a SiteConfig and raises OnSiteConfigUpdated. Assigning Sites
 * compares old and new statuses to raise connect or disconnect events, and can force a VPN or CA
 * certificate update or mark entitlement tokens as expiring. One lock guards the sites, the
 * disconnected-gateway queue and config assembly, and Dispose removes every handler the
 * constructor adds.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        /// <summary>
        /// Read from the controller API on every access rather than cached here.
        /// </summary>
        public bool FipsEnabled
        { get { return _controllerApi.FipsEnabled; } }

        public event SiteConfigUpdated OnSiteConfigUpdated;

        public event VpndDisconnectedDelegate OnVpndDisconnected;
        public event VpndConnectedDelegate OnVpndConnected;
        public event FipsEnabledUpdated OnFipsEnabledUpdated;
        /// <summary>
        /// Last assembled configuration; it is normally set through SiteConfig so that subscribers
        /// are notified.
        /// </summary>
        private SiteConfig _siteConfig;

        /// <summary>
        /// Site configuration changes to be deployed
        /// False after the new configuration is deployed or when reverts back to original config.
        /// </summary>
        public bool HasChangesToDeploy { private get; set; } = false;

        public SiteStatusProvider(
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ControllerApi controllerApi,
            IUntrustedClaimsHandler untrustedClaimsHandler)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _tokenProvider = tokenProvider;
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;

            // Four events rebuild the whole configuration through UpdateSiteConfig rather than
            // patching it, while a CA certificate change only flags pending changes.
            _controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
            _controllerApi.OnFipsEnabledChanged += HandleOnFipsEnabledUpdated;
            _tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
            _tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
        }

        private void HandleOnCaCertificateUpdated()
        {
            // While this flag is true, the Sites setter skips its forced certificate updates until
            // something sets the flag back to false.
            HasChangesToDeploy = true;
        }

        public void Dispose()
        {
            // Taking the lock makes unsubscription wait for any config build or status update that
            // is in progress.
            lock (_internalLock)
            {
                _controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
                _controllerApi.OnFipsEnabledChanged -= HandleOnFipsEnabledUpdated;
                _tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
                _tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfig;
                _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
                _certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
            }
        }

        public SiteConfig SiteConfig
        { get { return _siteConfig; } set { _siteConfig = value; NotifyOnSiteConfigUpdated(value); } }

        /// <summary>
        /// Gateways queued by AddDisconnectedSites until PopDisconnectedSites takes them all.
        /// </summary>
        private List<DisconnectedGateway> _disconnectedSites = new List<DisconnectedGateway>();

        private readonly object _internalLock = new object();

        /// <summary>
        /// Latest site statuses; the Sites setter replaces the whole object and never edits it.
        /// </summary>
        private Components.Sites.Types.Sites _sites = new Components.Sites.Types.Sites();

        public Components.Sites.Types.Sites Sites
        {
            get
            {
                lock (_internalLock)
                {
                    // The lock guards only the read of the reference, and callers get the shared
                    // object itself.
                    return _sites;
                }
            }
            set
            {
                lock (_internalLock)
                {
                    // Notify sites that was up but now it's not.
                    foreach (var status in _sites.Statuses)
                    {
                        if (value.Statuses.ContainsKey(status.Key)) {
                            var newStatus = value.Statuses[status.Key];
                            // Only crossing the Down boundary matters: a move from any other state
                            // to Down raises a disconnect, a move from Down to any other state
                            // raises a connect, and other transitions raise nothing.
                            if (status.Value.SiteState != newStatus.SiteState)
                            {
                                if (status.Value.SiteState != SiteState.Down && newStatus.SiteState == SiteState.Down)
                                {
                                    Log.Info($"TUN failure on site '{status.Key}'. {newStatus.Error}");
                                    OnVpndDisconnected?.Invoke(status.Key);
                                }
                                else if (status.Value.SiteState == SiteState.Down && newStatus.SiteState != SiteState.Down)
                                {
                                    Log.Info($"TUN connected on site '{status.Key}'. {newStatus.Error}");
                                    OnVpndConnected?.Invoke(status.Key);
                                }
                            }
                        }
                        else if (status.Value.SiteState != SiteState.Down)
                        {
                            // A site that is no longer reported (undeployed) is down too.
                            Log.Info($"TUN removed site '{status.Key}'.");
                            OnVpndDisconnected?.Invoke(status.Key);
                        }
                    }

                    // Stored before the checks below because they all read the new statuses.
                    _sites = value;

                    // Force a certificate renewal if more than half or the sites requires it
                    var sitesRequiringRenewal =
                        _sites.Statuses.Count(
                            status => NeedsVpnCertificateRenewal(status.Value));
                    if (sitesRequiringRenewal > 0)
                    {
                        Log.Info($"{sitesRequiringRenewal} sites require VPN certificate renewal.");
                        // At least half: 1 failing site of 2 is enough, 1 of 3 is not.
                        if (sitesRequiringRenewal * 2 >= _sites.Statuses.Count && !HasChangesToDeploy)
                        {
                            Log.Info("VPN certificate is not compatible with at least half of the sites. Will renew the VPN certificate.");
                            Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
                            // Setting the force flag leaves the renewal itself to the certificate
                            // provider.
                            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                        }
                    }

                    // A single site that rejects the gateway certificate is enough to ask for the
                    // next CA certificate, unlike the half-of-sites rule for VPN certificates.
                    var sitesWithErrorCA = _sites.Statuses.Any(status => (TunDriverError) status.Value.ErrorCode == TunDriverError.BadServerCertificate);
                    if (sitesWithErrorCA && !HasChangesToDeploy)
                    {
                        Log.Info("TUN driver rejected the gateway certificate. Will check for the next CA certificate.");
                        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                    }

                    // All is true on an empty status set, so an empty Sites also logs a full
                    // connection.
                    var allSitesUp = _sites.Statuses.All(status => status.Value.SiteState == SiteState.Up);
                    if (allSitesUp)
                    {
                        Log.Info("Connected and logged into all sites.");
                    }
                    // Runs on every assignment, so an error code that persists acts again on each
                    // status update.
                    ParseSiteErrors(_sites.Statuses.Values);
                }
            }
        }

        /// <summary>
        /// Parses site errors, that can trigger client actions
        /// </summary>
        /// <param name="siteStatuses">Site status</param>
        private void ParseSiteErrors(IEnumerable<SiteStatus> siteStatuses)
        {
            // Distinct makes each error code act once per update, however many sites report it.
            foreach (var errorCode in siteStatuses.Select(status => status.ErrorCode).Distinct())
            {
                ParseSiteError(errorCode);
            }
        }

        private void ParseSiteError(int errorCode)
        {
            Log.Trace($"errorCode '{errorCode}'");
            // Codes other than the two below are ignored here; renewal-related codes are handled
            // in the Sites setter.
            switch ((TunDriverError) errorCode)
            {
                case TunDriverError.IpAddressChanged:
                {
                    Log.Info("Device IP address has changed. Will update entitlement tokens.");
                    // Marks the entitlement tokens as expiring and starts the scheduled device
                    // claim update; the integrity case below only logs.
                    _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
                    _untrustedClaimsHandler.StartScheduledDeviceClaimUpdate();
                    break;
                }
                case TunDriverError.IntegrityCheckFailed:
                    Log.Info("Integrity check failed. Client will reconnect.");
                    break;
            }
        }


        private void HandleOnFipsEnabledUpdated(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());

            // Only a switch to enabled is forwarded; a change to disabled is logged and dropped.
            if (fipsEnabled)
            {
                OnFipsEnabledUpdated?.Invoke();
            }
        }

        private bool NeedsVpnCertificateRenewal(SiteStatus status)
        {

            // Expired, bad and revoked certificate codes count toward the renewal tally in the
            // Sites setter; every other code does not.
            switch ((TunDriverError) status.ErrorCode)
            {
                case TunDriverError.CertificateExpired:
                case TunDriverError.BadCertificate:
                case TunDriverError.CertificateRevoked:
                    return true;
                default:
                    return false;
            }
        }

        public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway)
        {
            lock (_internalLock)
            {
                _disconnectedSites.Add(disconnectedGateway);
            }
        }

        /// <summary>
        /// Swaps in a fresh list, so the caller owns the returned list and later additions go to
        /// the new one.
        /// </summary>
        public List<DisconnectedGateway> PopDisconnectedSites()
        {
            lock (_internalLock)
            {
                var disconnectedSites = _disconnectedSites;
                _disconnectedSites = new List<DisconnectedGateway>();
                return disconnectedSites;
            }
        }

        /// <summary>
        /// True only when the claims token is expired and the identity provider needs user
        /// interaction; with no provider there is nothing to wait for.
        /// </summary>
        public bool WaitForTokenReAuthentication()
        {
            return
                _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                _identityProvider != null &&
                _identityProvider.RequireUiAction();
        }

        /// <summary>
        /// Matches the handler signature the events expect; the argument is ignored.
        /// </summary>
        private void UpdateSiteConfig(object obj)
        {
            UpdateSiteConfig();
        }

        /// <summary>
        ///     Compose a SiteConfig and notifies updated to subscribers by calling OnSiteConfigUpdated
        /// </summary>
        public void UpdateSiteConfig()
        {
            lock (_internalLock)
            {
                // Without a claims token and authorization data no config is built and no event
                // fires.
                if (_tokenProvider.ClaimsToken == null ||
                    _tokenProvider.AuthorizationData == null ||
                    _controllerApi == null)
                {
                    return;
                }

                // Set before building, so changes are flagged as pending even if a later step
                // throws.
                HasChangesToDeploy = true;
                var sites = new List<Site>();

                // While re-authentication is awaited the config carries no sites, but controllers,
                // ringfence rules and DNS settings are still sent.
                if (!WaitForTokenReAuthentication())
                {
                    foreach (var entitlementToken in _tokenProvider.AuthorizationData.Tokens)
                    {
                        var spaConfig = _certificateProvider.GetSpa(entitlementToken).ToSpaConfig();
                        var site = SiteParser.CreateSite(entitlementToken, spaConfig);
                        sites.Add(site);
                    }
                }

                // Add controller to allowed ips
                var controllers = new List<string>();

                if (_controllerUrl != null)
                {
                    var hostname = _controllerUrl.Url.Host;

                    // A host with colons and no brackets is wrapped before the port is appended,
                    // so an unbracketed 2001:db8::1 with port 443 becomes [2001:db8::1]:443, while
                    // an already bracketed host only gets the port.
                    if (hostname.Contains(":") && !hostname.Contains("["))
                    {
                        hostname = $"[{hostname}]";
                    }

                    hostname = $"{hostname}:{_controllerUrl.Url.Port}";
                    controllers.Add(hostname);
                }

                var ringfences = new List<RingfenceContract>();
                // Each rule is flattened into one contract per action, all carrying the rule name,
                // so a rule with two actions yields two entries.
                foreach (var ringfenceRule in _tokenProvider.AuthorizationData.RingfenceRules)
                {
                    foreach (var ringfenceAction in ringfenceRule.Actions)
                    {
                        // When an action has no Ports, its Types list fills the Ports slot.
                        ringfences.Add(new RingfenceContract()
                        {
                            Name = ringfenceRule.Name,
                            Action = ringfenceAction.Action,
                            Direction = ringfenceAction.Direction,
                            Protocol = ringfenceAction.Protocol,
                            Hosts = ringfenceAction.Hosts,
                            Ports = ringfenceAction.Ports ?? ringfenceAction.Types
                        });
                    }
                }

                // TamperProofing drives both firewall and route verification.
                var siteConfig = new SiteConfig(sites)
                {
                    CaCert = _certificateProvider.CaCertificate,
                    ClientCertificateP12 = _certificateProvider.VpnCertificate,
                    DnsServers = _controllerApi.DnsSettings.DnsServers,
                    DnsSearchDomains = _controllerApi.DnsSettings.DnsSearchDomains,
                    BlockLocalDnsRequests = _controllerApi.DnsSettings.BlockLocalDnsRequests,
                    RingfenceRules = ringfences,
                    VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
                    VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
                    Controllers = controllers,
                };

                _siteConfig = siteConfig;
                // Assigning through the SiteConfig property is what raises OnSiteConfigUpdated,
                // and this still happens inside the lock.
                SiteConfig = siteConfig;
            }
        }

        private void NotifyOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            Log.Debug(siteConfig?.ToString());
            OnSiteConfigUpdated?.Invoke(siteConfig);
        }
    }
}
