/*
 * Drives a tunnel driver from a polled Process call. Each call first rethrows any error that the
 * driver's error event stored. Then, under a lock, it reconnects when needed with a back-off
 * timeout and pushes the log level, FIPS mode, site configuration and disconnected gateways to the
 * driver. The provider and driver event handlers take no lock: they only record pending work in
 * fields or update site statuses and the tunnel settings, so the sends happen on a later Process.
 * ReinitializeConnections and Dispose undeploy and close under the same lock.
 */
using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// Keeps the tunnel driver connected (with back-off) and in step with the site configuration:
    /// deploys new configurations, forwards FIPS mode, the log level and disconnected gateways,
    /// and feeds the driver's site statuses back to the site status provider. Driver errors are
    /// thrown from Process on the logic thread.
    /// </summary>
    public class TunDriverLogic : ITunDriverLogic
    {
        private readonly ITunDriver _tunDriver;
        /// <summary>
        /// Back-off between connect attempts. Inactive lets the next check pass at once;
        /// ActivateTimeout starts a wait before the next attempt may run.
        /// </summary>
        private readonly Timeout _reconnectTimeout;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly object _lock = new object();

        /// <summary>
        /// Configuration still to send, or null when nothing new is pending. It is set by the
        /// config event and by ReinitializeConnections, and cleared by SynchronizeDriver once the
        /// driver reports it is in sync.
        /// </summary>
        private SiteConfig _siteConfigToDeploy;
        /// <summary>
        /// One-shot request, cleared as soon as EnableFIPSMode has been sent. It is set again by
        /// the FIPS event and on each new connection.
        /// </summary>
        private bool _fipsToEnable;
        /// <summary>
        /// Last level sent over the current connection. Null makes the next sync send the level
        /// whatever it is.
        /// </summary>
        private LogLevel? _sentLogLevel;
        /// <summary>
        /// Set by HandleError for Process to throw on the logic thread. Only the latest is kept, so
        /// an earlier error that has not been thrown yet is replaced.
        /// </summary>
        private Exception _driverError;

        public event OnTunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;

        public LiveTunServiceContract TunSettings { get; } = new LiveTunServiceContract();

        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        public TunDriverLogic(ITunDriver tunDriver, Timeout timeout, ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider)
        {
            _tunDriver = tunDriver;
            _reconnectTimeout = timeout;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            // The first connect is tried at once; the back-off starts with the first failure.
            _reconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            _siteConfigToDeploy = siteStatusProvider.SiteConfig;
            _fipsToEnable = siteStatusProvider.FipsEnabled;
            TunSettings.Connected = tunDriver.Connected;

            _siteStatusProvider.OnSiteConfigUpdated += HandleSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated += HandleFipsEnabledUpdated;
            _tunDriver.OnSiteStatusChanged += HandleSiteStatusChanged;
            _tunDriver.OnConnectionChanged += HandleConnectionChanged;
            _tunDriver.OnError += HandleError;
        }

        public void Process(Time currentTime)
        {
            // Read once into a local and cleared before the throw, so each stored error is thrown
            // once and the next Process carries on normally. This check runs outside the lock.
            var driverError = _driverError;
            if (driverError != null)
            {
                _driverError = null;
                throw driverError;
            }

            lock (_lock)
            {
                try
                {
                    if (!_tunDriver.Connected)
                    {
                        Status = LogicStatus.Working;
                        // While the back-off runs, the call returns without touching the driver.
                        if (!_reconnectTimeout.HasTimedOut(currentTime))
                        {
                            return;
                        }

                        // Armed before connecting: if Connect throws IOException, the catch closes
                        // the driver and the next attempt waits out the timeout. The timeout goes
                        // back to Inactive only after a sync that does not throw.
                        _reconnectTimeout.ActivateTimeout(currentTime);
                        Log.Info($"Connecting to {_tunDriver.DriverName}.");
                        _tunDriver.Connect();
                        // A new connection starts without any of the settings sent earlier.
                        _sentLogLevel = null;
                        // Re-read from the provider so that a fresh connection gets FIPS mode
                        // again when it is enabled.
                        _fipsToEnable = _siteStatusProvider.FipsEnabled;
                    }

                    // Runs on every Process while connected, not only after a reconnect; it sends
                    // only what changed or is still pending.
                    SynchronizeDriver();
                    _reconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                }
                catch (IOException ex)
                {
                    // A communication failure closes the driver, so the next Process sees it
                    // disconnected and reconnects after the back-off. Exceptions of other types
                    // propagate to the caller.
                    Log.Warn($"Communication with {_tunDriver.DriverName} failed: {ex.Message}");
                    _tunDriver.Close();
                    Status = LogicStatus.Working;
                }
            }
        }

        /// <summary>
        /// Takes the site tunnels down and drops the driver connection; the next Process connects
        /// again and deploys the current configuration.
        /// </summary>
        public void ReinitializeConnections()
        {
            lock (_lock)
            {
                UnDeployAndClose();
                // Re-queued so the current configuration is deployed after the reconnect even if
                // the provider reports no change.
                _siteConfigToDeploy = _siteStatusProvider.SiteConfig;
                // Cleared so the reconnect happens on the next Process without waiting.
                _reconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Working;
            }
        }

        /// <summary>
        /// Ends the session on the driver: the sites are undeployed and the connection closed. The
        /// driver itself is shared and stays usable for the next session.
        /// </summary>
        public void Dispose()
        {
            // Unhooked before the teardown so no handler records new work while the connection is
            // closed.
            _siteStatusProvider.OnSiteConfigUpdated -= HandleSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated -= HandleFipsEnabledUpdated;
            _tunDriver.OnSiteStatusChanged -= HandleSiteStatusChanged;
            _tunDriver.OnConnectionChanged -= HandleConnectionChanged;
            _tunDriver.OnError -= HandleError;

            lock (_lock)
            {
                UnDeployAndClose();
            }
        }

        /// <summary>
        /// Undeploy is sent only when connected. An IOException from it is logged and swallowed so
        /// Close always runs. Both callers hold the lock.
        /// </summary>
        private void UnDeployAndClose()
        {
            try
            {
                if (_tunDriver.Connected)
                {
                    _tunDriver.UnDeploy();
                }
            }
            catch (IOException ex)
            {
                Log.Warn($"Undeploy on {_tunDriver.DriverName} failed: {ex.Message}");
            }

            _tunDriver.Close();
        }

        /// <summary>
        /// Sends in a fixed order: log level, FIPS, configuration, gateways, then Status. An
        /// IOException from any send leaves the remaining steps for the next Process.
        /// </summary>
        private void SynchronizeDriver()
        {
            var logLevel = Log.Level;
            // After a reconnect _sentLogLevel is null, which differs from every level, so the
            // level is always resent.
            if (_sentLogLevel != logLevel)
            {
                _tunDriver.SetLogLevel(logLevel);
                _sentLogLevel = logLevel;
            }

            if (_fipsToEnable)
            {
                _tunDriver.EnableFIPSMode();
                _fipsToEnable = false;
            }

            // A pending configuration wins. Otherwise, if the driver is out of sync, for example
            // after a reconnect or a failed deploy, the provider's current configuration is
            // redeployed. Otherwise nothing is sent.
            var siteConfig = _siteConfigToDeploy ?? (_tunDriver.OutOfSync ? _siteStatusProvider.SiteConfig : null);
            if (siteConfig != null)
            {
                _tunDriver.SynchronizeSiteConfig(siteConfig);
                // A deploy the driver did not accept leaves the pending configuration in place for
                // the next Process.
                if (!_tunDriver.OutOfSync)
                {
                    // A newer configuration that arrived meanwhile stays pending.
                    if (ReferenceEquals(_siteConfigToDeploy, siteConfig) || _siteConfigToDeploy == null)
                    {
                        _siteConfigToDeploy = null;
                        _siteStatusProvider.HasChangesToDeploy = false;
                    }
                }
            }

            // Gateways are forwarded only when the returned list is non-empty.
            var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedGateways.Count > 0)
            {
                _tunDriver.GatewayDisconnected(disconnectedGateways);
            }

            // Idle needs both no pending configuration and a driver in sync. A configuration that
            // arrives through the event after the clear above keeps Status at Working.
            Status = _siteConfigToDeploy == null && !_tunDriver.OutOfSync ? LogicStatus.Idle : LogicStatus.Working;
        }

        private void HandleSiteConfigUpdated(SiteConfig siteConfig)
        {
            // Only recorded; the deploy happens on the next Process. A newer configuration
            // replaces an older one that is still pending.
            _siteConfigToDeploy = siteConfig;
        }

        private void HandleFipsEnabledUpdated()
        {
            _fipsToEnable = true;
        }

        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string tunIp4, string tunIp6)
        {
            // The driver's report replaces the provider's site set as a whole.
            _siteStatusProvider.Sites = sites;

            // Repeated reports with the same addresses update the sites but raise no settings
            // event.
            if (TunSettings.TunIp4 != tunIp4 || TunSettings.TunIp6 != tunIp6)
            {
                TunSettings.TunIp4 = tunIp4;
                TunSettings.TunIp6 = tunIp6;
                OnTunDriverSettingsChanged?.Invoke(TunSettings);
            }
        }

        /// <summary>
        /// Without the driver no site tunnel can be trusted, so a lost connection marks every
        /// known site disconnected.
        /// </summary>
        private void HandleConnectionChanged(bool connected)
        {
            Log.Info($"{_tunDriver.DriverName} {(connected ? "connected" : "disconnected")}.");
            TunSettings.Connected = connected;

            if (!connected)
            {
                // Only sites the provider already knows are marked; the new set holds each of them
                // with status "disconnected".
                var down = new Sites.Types.Sites();
                foreach (var siteName in _siteStatusProvider.Sites.Statuses.Keys)
                {
                    down.Statuses[siteName] = new SiteStatus { Status = "disconnected" };
                }

                _siteStatusProvider.Sites = down;
            }

            // Raised on every connection change, in either direction.
            OnTunDriverSettingsChanged?.Invoke(TunSettings);
        }

        private void HandleError(TunDriverError code, string message)
        {
            // Protocol mismatches and malformed or unknown errors become exceptions for Process to
            // throw. Certificate rejections only request a renewal from the certificate provider.
            // Any other code is logged.
            switch (code)
            {
                case TunDriverError.InvalidRequest:
                case TunDriverError.NoSuchMethod:
                    _driverError = new ApiVersionIncompatibleException($"{code}: {message}", null);
                    break;
                case TunDriverError.CertificateExpired:
                case TunDriverError.CertificateRevoked:
                case TunDriverError.BadCertificate:
                    Log.Info($"{_tunDriver.DriverName} rejected the VPN certificate ({code}). Will renew it.");
                    // A rejected client certificate asks for a forced VPN certificate renewal
                    // rather than stopping the logic.
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                    break;
                case TunDriverError.BadServerCertificate:
                    Log.Info($"{_tunDriver.DriverName} rejected the gateway certificate. Will check for the next CA certificate.");
                    // A rejected gateway certificate asks the provider to look for the next CA
                    // certificate.
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                    break;
                case TunDriverError.IllegalParameter:
                case TunDriverError.NoSuchVpnName:
                case TunDriverError.IntegrityCheckFailed:
                case TunDriverError.Unknown:
                    _driverError = new TunDriverMalfunctionException($"{code}: {message}");
                    break;
                default:
                    Log.Warn($"{_tunDriver.DriverName} reported {code}: {message}");
                    break;
            }
        }
    }
}
