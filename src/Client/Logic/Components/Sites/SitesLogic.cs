/*
 * Reconciles per-site state with each status snapshot passed to SynchronizeSites, the only path
 * that creates gateway logics and app sources. Four maps keyed by site name share one lock: the
 * latest statuses, the gateway logics, the app sources and the time each site was first seen down.
 * Each sync first removes entries for sites that vanished, then brings every listed site up to
 * date, then lets every surviving gateway logic process the current time. GetSites, Status and
 * ClientAppSourceProviders only read these maps.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps one gateway logic per site whose tunnel is connected or up, on the gateway the
    /// tunnel reports. A gateway logic is dropped when the site moves to another gateway, leaves
    /// the status list, or stays down longer than the gateway logout timeout. Each site also has
    /// an app source that is online while the site is up.
    /// </summary>
    public class SitesLogic : ISitesLogic
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly int _gatewayLogoutTimeout;
        /// <summary>
        /// Guards all four maps; every public member takes it, and the private helpers rely on
        /// their caller holding it.
        /// </summary>
        private readonly object _lock = new object();

        private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new Dictionary<string, IGatewayLogic>();
        private readonly Dictionary<string, ClientAppSource> _appSources = new Dictionary<string, ClientAppSource>();
        /// <summary>
        /// Holds the time a site with a gateway logic was first seen down; cleared when the site
        /// comes back or its logic is dropped.
        /// </summary>
        private readonly Dictionary<string, Time> _downSince = new Dictionary<string, Time>();
        private Dictionary<string, SiteStatus> _statuses = new Dictionary<string, SiteStatus>();

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, int gatewayLogoutTimeout)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _gatewayLogoutTimeout = gatewayLogoutTimeout;
        }

        /// <summary>
        /// Idle only when every gateway logic is idle.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                lock (_lock)
                {
                    // With no gateway logics All is true, so an empty set reports Idle.
                    return _gatewayLogics.Values.All(logic => logic.Status == LogicStatus.Idle)
                        ? LogicStatus.Idle
                        : LogicStatus.Working;
                }
            }
        }

        public IEnumerable<IClientAppSourceProvider> ClientAppSourceProviders
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copied list so callers can enumerate it after the lock is
                    // released.
                    return _appSources.Values.ToList();
                }
            }
        }

        /// <summary>
        /// A site counts as connected when the tunnel is connected and the site is up.
        /// </summary>
        public List<Shared.Client.Vpn.Site> GetSites(bool tunConnect)
        {
            lock (_lock)
            {
                return _statuses
                    .OrderBy(status => status.Key)
                    .Select(status =>
                    {
                        var connected = tunConnect && status.Value.SiteState == SiteState.Up;
                        return new Shared.Client.Vpn.Site(status.Key, connected,
                            connected ? status.Value.GatewayName : null);
                    })
                    .ToList();
            }
        }

        public void SynchronizeSites(Sites.Types.Sites sites, Time currentTime)
        {
            lock (_lock)
            {
                // Copies the snapshot so later changes to the caller's dictionary do not reach it;
                // null sites give an empty map, which drops every logic and app source below.
                _statuses = new Dictionary<string, SiteStatus>(sites?.Statuses ?? new Dictionary<string, SiteStatus>());

                // ToList copies the keys first, because dropping removes entries from the
                // dictionary being enumerated.
                foreach (var siteName in _gatewayLogics.Keys.Where(name => !_statuses.ContainsKey(name)).ToList())
                {
                    DropGatewayLogic(siteName, "it is no longer deployed");
                }

                foreach (var siteName in _appSources.Keys.Where(name => !_statuses.ContainsKey(name)).ToList())
                {
                    _appSources[siteName].Clear();
                    _appSources.Remove(siteName);
                }

                foreach (var entry in _statuses)
                {
                    SynchronizeSite(entry.Key, entry.Value, currentTime);
                }

                // Runs after the per-site pass, so a logic created in this call is processed at
                // once.
                foreach (var gatewayLogic in _gatewayLogics.Values)
                {
                    gatewayLogic.Process(currentTime);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var siteName in _gatewayLogics.Keys.ToList())
                {
                    DropGatewayLogic(siteName, "the session ends");
                }

                // With statuses reset as well, GetSites returns an empty list afterwards.
                _appSources.Clear();
                _statuses = new Dictionary<string, SiteStatus>();
            }
        }

        private void SynchronizeSite(string siteName, SiteStatus status, Time currentTime)
        {
            if (!_appSources.TryGetValue(siteName, out var appSource))
            {
                appSource = new ClientAppSource(siteName);
                _appSources[siteName] = appSource;
            }

            appSource.IsOnline = status.SiteState == SiteState.Up;

            _gatewayLogics.TryGetValue(siteName, out var gatewayLogic);
            // A null gateway name in the status keeps the current logic instead of counting as a
            // move.
            if (gatewayLogic != null && status.GatewayName != null && gatewayLogic.GatewayName != status.GatewayName)
            {
                DropGatewayLogic(siteName, $"it moved to gateway '{status.GatewayName}'");
                gatewayLogic = null;
            }

            if (status.SiteState == SiteState.Down)
            {
                if (gatewayLogic == null)
                {
                    return;
                }

                // Example with timeout 30: a first Down at time 100 is recorded and keeps the
                // logic; at 120 the difference of 20 keeps it; at 130 it reaches 30 and the logic
                // is dropped.
                if (!_downSince.TryGetValue(siteName, out var downSince))
                {
                    _downSince[siteName] = currentTime;
                }
                else if (currentTime - downSince >= _gatewayLogoutTimeout)
                {
                    DropGatewayLogic(siteName, "it stayed down");
                }

                return;
            }

            // Any state other than Down resets the down timer and makes sure a logic exists.
            _downSince.Remove(siteName);
            if (gatewayLogic == null)
            {
                // Null when the site or gateway is not (or no longer) in the authorization data.
                gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(status.ProtocolVersion, siteName,
                    status.GatewayName, appSource);
                // Nothing is stored on null, so the next sync asks the factory again.
                if (gatewayLogic != null)
                {
                    Log.Info($"Site '{siteName}' is connected through gateway '{status.GatewayName}'.");
                    _gatewayLogics[siteName] = gatewayLogic;
                }
            }
        }

        private void DropGatewayLogic(string siteName, string reason)
        {
            Log.Info($"Dropping gateway logic of site '{siteName}' because {reason}.");
            // The indexer throws when the site has no logic, so every caller checks for one first;
            // the logic is disposed before its entry goes away.
            _gatewayLogics[siteName].Dispose();
            _gatewayLogics.Remove(siteName);
            _downSince.Remove(siteName);
        }
    }
}
