/*
 * Runs the client's main loop as a state machine over idle, logging-in, logged-in and
 * disconnecting states, creating and releasing per-session sub-logic as states change. Start polls
 * on the calling thread. Each pass first applies a state queued by an event handler, then lets the
 * current state process. ProcessLoggingIn, ProcessSubLogic and ProcessDisconnecting are the
 * internal entry points for per-state work. Token-provider and action-center events either update
 * the data shown by the action center directly or queue a transition for the loop.
 * ShouldNotifyConsumer is muted around multi-step changes so the consumer gets the end result
 * rather than each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Profiling;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// The sub-logic fields that are not readonly are created by PrepareState when a state is
        /// entered and cleared by DiscardState when it is left, so outside a signed-in session most
        /// of them are null.
        /// </summary>
        private Components.Controller.ControllerLogic _controllerLogic;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private Components.Login.LoginLogic _loginLogic;
        private TunDriverLogic _tunDriverLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Passed to Thread.Sleep between loop passes, so it is read as milliseconds.
        /// </summary>
        private readonly int _processLoopWait;

        /// <summary>
        /// Set first in Dispose so that an entitlement-token update arriving during teardown does
        /// not start an auto-update.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Recorded by HandleOnLogout and read by ProcessDisconnecting to decide whether stored
        /// credentials, the certificate and remember-me are cleared.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus and consumed by the next Process pass, which pushes the
        /// current state's connection status once.
        /// </summary>
        private bool _updateConnectionStatus;
        /// <summary>
        /// Handed to the login logic factory. HandleOnReady sets it from the UI, and Logout turns
        /// it off so the login after a sign-out does not log in automatically.
        /// </summary>
        private bool _shouldAutoLogin = true;

        /// <summary>
        /// Last site list the consumer was told about; UpdateAvailableSites compares new lists
        /// against it.
        /// </summary>
        private List<Site> _currentSites = new List<Site>();
        /// <summary>
        /// Loop flag for Start; Shutdown and HandleOnShutdown clear it, and ProcessLoggingIn checks
        /// it so no session starts during shutdown.
        /// </summary>
        private bool _keepRunning = true;
        /// <summary>
        /// Must never be null, because UpdateInternalState asks the current state whether a
        /// transition is allowed.
        /// </summary>
        private IInternalState _internalState;
        /// <summary>
        /// Written by event handlers and applied at the start of the next loop pass by
        /// UpdateToQueuedState; a later write before that pass replaces an earlier one.
        /// </summary>
        private IInternalState _queuedState;
        /// <summary>
        /// Error from the last logout request, passed once to the login logic and then cleared.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        
        /// <summary>
        /// Session data shared by the sub-logic factories. It is replaced on entering
        /// LoggingInState and set to null when DisconnectingState is discarded.
        /// </summary>
        private LoginData _loginData;

        /// <summary>
        /// URL received while no login logic exists; kept for the next LoggingInState and used only
        /// once.
        /// </summary>
        private string _mimeUrl;

        /// <summary>
        /// Result of GetConnectedSites, derived from how many listed sites are connected.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Idle only if TUN driver, controller and sites logic are all idle; any other status turns
        /// the result into Working. For example, Idle, Working, Idle yields Working. It reads all
        /// three sub-logic objects, so it needs them to exist.
        /// </summary>
        public LogicStatus Status =>
            new[] { _tunDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status }.Aggregate(LogicStatus.Idle,
                (acc, status) =>
                    new[] { acc, status }.All(s => s == LogicStatus.Idle)
                        ? LogicStatus.Idle
                        : LogicStatus.Working);

        /// <summary>
        /// Takes settings, secure storage and platform tools from the app configuration and
        /// forwards everything to the main constructor.
        /// </summary>
        public BusinessLogic(LoginLogicFactory loginLogicFactory, TunDriverLogicFactory tunDriverLogicFactory,
            UserActionLogicFactory userActionLogicFactory, ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory, SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory, ClientAppsFactory clientAppsFactory, AppConfiguration appConfig,
            UserApprovalLogic userApprovalLogic,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider, IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider, bool waitForReady = true)
            : this(loginLogicFactory, tunDriverLogicFactory, userActionLogicFactory,
                controllerLogicFactory, sitesLogicFactory, siteStatusProviderFactory, clientIdleLogicFactory,
                clientAppsFactory, appConfig.SettingsManager, appConfig.SecureStorage, appConfig.PlatformTools,
                userApprovalLogic, versionUpdateLogic, tokenProvider, actionCenterProvider, certificateProvider,
                systemInformationProvider, waitForReady)
        {
        }

        /// <summary>
        /// Wires dependencies, subscribes to token and action-center events, and publishes initial
        /// app settings. It then moves to the start state. With waitForReady it stays idle until
        /// HandleOnReady queues a login; otherwise it goes straight to logging in.
        /// </summary>
        public BusinessLogic(LoginLogicFactory loginLogicFactory,
            TunDriverLogicFactory tunDriverLogicFactory, UserActionLogicFactory userActionLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory, SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory, ClientAppsFactory clientAppsFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage, IPlatformTools platformTools,
            UserApprovalLogic userApprovalLogic, IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider, IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider, bool waitForReady = true)
        {
            _loginLogicFactory = loginLogicFactory;
            _tunDriverLogicFactory = tunDriverLogicFactory;
            _userActionLogicFactory = userActionLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _clientAppsFactory = clientAppsFactory;
            _userApprovalLogic = userApprovalLogic;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;
            _systemInformationProvider = systemInformationProvider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _platformTools = platformTools;

            // A placeholder current state is needed before UpdateInternalState below, since that
            // method calls DoTransition on the existing state.
            _internalState = new IdleState(this);

            _loginData = new LoginData(systemInformationProvider.DeviceInfo);

            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            tokenProvider.OnClaimsTokenUpdated += TokenProviderOnClaimsTokenUpdated;
            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;
            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnEncodedMimeUrlInvoked += HandleOnEncodedMimeUrlInvoked;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnReinitializeConnections += HandleOnReinitializeConnections;
            actionCenterProvider.OnConfirmVersionUpdateInvoked += HandleOnConfirmVersionUpdateInvoked;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;

            actionCenterProvider.AppSettings = new AppSettings
            {
                AutoStart = settingsManager.AutoStart,
                Profile = ClientProfile.CreateFromDefault(_settingsManager),
                ClientType = actionCenterProvider.ClientType
            };

            // Only reliable way replace internal state
            var initialInternalState = waitForReady ? (IInternalState) new IdleState(this) : new LoggingInState(this);
            // Notifies the consumer of the start state unless the idle state refuses the
            // transition.
            UpdateInternalState(initialInternalState);
        }

        /// <summary>
        /// A null token is ignored, so the display name is kept.
        /// </summary>
        private void TokenProviderOnClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken != null)
            {
                UpdateDisplayName(claimsToken.Info.FirstName, claimsToken.Info.LastName, claimsToken.Info.Username);
            }
        }

        /// <summary>
        /// The shown name is first and last name joined, with the username as fallback. First "A"
        /// and last "B" give "A B". Only "A" gives "A " with a trailing space. Neither gives the
        /// username, so three empty strings clear the name.
        /// </summary>
        private void UpdateDisplayName(string firstName, string lastName, string username)
        {
            var fullName = "";
            var hasFirstName = !string.IsNullOrEmpty(firstName);
            var hasLastName = !string.IsNullOrEmpty(lastName);

            if (hasFirstName)
            {
                fullName = fullName + firstName + " ";
            }

            if (hasLastName)
            {
                fullName += lastName;
            }

            if (fullName == string.Empty)
            {
                fullName = username;
            }

            _actionCenterProvider.DisplayName = fullName;
        }

        /// <summary>
        /// Collects one-off user messages from a token update. It does nothing outside the
        /// logged-in state, because the user action logic exists only there. The list may be empty
        /// when there is neither a message of the day nor a password warning.
        /// </summary>
        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            if (!(_internalState is LoggedInState))
            {
                return;
            }

            var consumables = new List<IConsumable>();

            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            if (_controllerLogic.PasswordWarning != null)
            {
                consumables.Add(new PasswordWarningConsumable(_controllerLogic.PasswordWarning.Message,
                    _controllerLogic.PasswordWarning.Expires));
                // Cleared once queued, so the same warning is not queued again on the next token
                // update.
                _controllerLogic.ClearPasswordWarning();
            }

            _userActionLifeCycleLogic.Consume(consumables);
        }

        /// <summary>
        /// A null update is ignored. Otherwise consumables are handled first, then ringfence and
        /// entitlement data are published, and last a non-empty update URL starts a version update
        /// unless disposing.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }
            
            HandleTokenConsumables(authorizationData);

            // Ringfencing is reported as on whenever at least one rule is present.
            _actionCenterProvider.DeviceRingfence = authorizationData.RingfenceRules.Count > 0;
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.EntitlementTokens = authorizationData.UiInfos;

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");

            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl)) return;

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        /// <summary>
        /// Disposes the sub-logic that exists, stops the loop through Shutdown and detaches every
        /// handler the constructor attached. The loop thread ends after its current pass.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _logoutErrorMessage = null;
            _tunDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            Shutdown();
            _tokenProvider.OnClaimsTokenUpdated -= TokenProviderOnClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= TokenProviderOnEntitlementTokenUpdated;
            _actionCenterProvider.OnShutdown -= HandleOnShutdown;
            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            _actionCenterProvider.OnWipeData -= HandleOnWipeData;
            _actionCenterProvider.OnSettingsUpdated -= HandleOnSettingsUpdate;
            _actionCenterProvider.OnEncodedMimeUrlInvoked -= HandleOnEncodedMimeUrlInvoked;
            _actionCenterProvider.OnLocaleInvoked -= HandleOnLocaleInvoked;
            _actionCenterProvider.OnReinitializeConnections -= HandleOnReinitializeConnections;
            _actionCenterProvider.OnConfirmVersionUpdateInvoked -= HandleOnConfirmVersionUpdateInvoked;
            _actionCenterProvider.OnCleanUpState -= ActionCenterProviderOnCleanUpState;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Resets session-visible data: it disables auto-login for the next login, empties the site
        /// list shown to the consumer, cleans up tokens, and replaces entitlement and ringfence
        /// data with empty lists.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");

            _shouldAutoLogin = false;

            _currentSites.Clear();
            _actionCenterProvider.Sites = _currentSites;

            _tokenProvider.CleanUp();

            _actionCenterProvider.EntitlementTokens = new List<LiveEntitlementsInfo>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Stops Start after its current pass and releases the login logic if present.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until _keepRunning is cleared. Each pass runs Process with the
        /// seconds since start, then sleeps.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info($"ApplicationVersion: {ApplicationVersion.Current()?.Version}");
            Log.Info($"OSVersion: {Environment.OSVersion}");
            Log.Info($"RuntimeVersion: {Environment.Version}");
            while (_keepRunning)
            {
                var currentTime = Time.GetTimeInSecondsSinceStart();
                Process(currentTime);
                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// Order matters: a queued transition is applied before the current state processes, so a
        /// logout request takes effect on the very next pass.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();

            _internalState.Process(currentTime);

            if (!_updateConnectionStatus)
            {
                return;
            }

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Creates the objects a state needs on entry. For logging in, it uses fresh login data and
        /// a stored MIME URL, which is used once and cleared. For logged in, the site status
        /// provider is built first because the TUN driver and sites logic depend on it. The user
        /// action logic consumes the login consumables before the sites and client-app logic are
        /// given it.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.GetType()}'");

            if (internalState is LoggingInState)
            {
                _actionCenterProvider.AppSettings.Profile = ClientProfile.CreateFromDefault(_settingsManager);
                _loginData = new LoginData(_systemInformationProvider.DeviceInfo);
                string encodedMimeUrl = null;
                if (!string.IsNullOrEmpty(_mimeUrl))
                {
                    encodedMimeUrl = _mimeUrl;
                    _mimeUrl = null;
                }
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, encodedMimeUrl);
            }

            if (internalState is LoggedInState)
            {
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _tunDriverLogic = _tunDriverLogicFactory.Create(_siteStatusProvider);
                _tunDriverLogic.OnTunDriverSettingsChanged += HandleOnTunDriverSettingsChanged;
                _userActionLifeCycleLogic = _userActionLogicFactory.Create(_loginData);
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _userActionLifeCycleLogic);
                _clientAppLogic = _clientAppsFactory.Create(_sitesLogic, _userActionLifeCycleLogic);
                // Uses the entitlement tokens already published to the action center, so data
                // received before this state is not lost.
                _clientAppLogic.ParseEntitlementToken(_actionCenterProvider.EntitlementTokens);
                _controllerLogic = _controllerLogicFactory.Create(_loginData);
                // A logout from the controller takes the same queued path as a UI logout.
                _controllerLogic.OnLogout += HandleOnLogout;
                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        private void HandleOnTunDriverSettingsChanged(LiveTunServiceContract settings)
        {
            _actionCenterProvider.TunServiceSettings = settings;
        }

        /// <summary>
        /// Releases what a state owned when it is left. Leaving logged in drops only the per-login
        /// parts. The TUN driver, site status provider, sites and client-app logic and the login
        /// data stay alive until the disconnecting state is left. ProcessDisconnecting still reads
        /// _loginData while clearing credentials.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.GetType()}'");

            if (internalState is LoggingInState)
            {
                // Only the reference is dropped here, which also makes
                // HandleOnEncodedMimeUrlInvoked store URLs instead of restarting login.
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                _tunDriverLogic.OnTunDriverSettingsChanged -= HandleOnTunDriverSettingsChanged;
                _userActionLifeCycleLogic = null;
                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;
                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _tunDriverLogic.Dispose();
                _tunDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.Dispose();
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;

                _loginData = null;
            }
        }

        /// <summary>
        /// Per-pass work while signed in; it is skipped when the platform reports it should not
        /// run. The sites are synchronized before UpdateAvailableSites reads them, so the consumer
        /// sees this pass's result.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process(currentTime);
            _controllerLogic.Process(currentTime);
            ProcessTunDriver(currentTime);
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        /// <summary>
        /// Feeds the pending logout error to the login logic once. After a successful login it
        /// switches to logged in without notifying, then runs one round of sub-logic with
        /// notifications muted. It restores the previous notify flag even on exceptions, and
        /// finally sends the new connection status once.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            var didLogin = _loginLogic.Process(_logoutErrorMessage);
            _logoutErrorMessage = null;

            if (!didLogin || !_keepRunning)
            {
                return;
            }

            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout),
                false);

            var notify = _actionCenterProvider.ShouldNotifyConsumer;
            _actionCenterProvider.ShouldNotifyConsumer = false;
            try
            {
                ProcessTunDriver(currentTime);
                ProcessSubLogic(currentTime);
            }
            finally
            {
                _actionCenterProvider.ShouldNotifyConsumer = notify;
            }

            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Runs the sign-out. When credentials are to be removed, it clears the display name,
        /// certificate and stored credentials, and turns off remember-me on the selected provider
        /// if supported, saving the provider back. It then resets session data, moves to logging in
        /// and cleans up the action center while muted, then unmutes and sends the full current
        /// state.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            _actionCenterProvider.ShouldNotifyConsumer = false;
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();

                var provider = IDefaultsManager_SelectedProvider.GetSelectedProvider(_settingsManager);
                if (provider is IRememberMe rememberMe)
                {
                    rememberMe.SetRememberMe(false);
                    IDefaultsManager_SelectedProvider.SetSelectedProvider(_settingsManager, provider);
                }
            }

            Logout();
            UpdateInternalState(new LoggingInState(this));
            _actionCenterProvider.CleanUp();

            _actionCenterProvider.ShouldNotifyConsumer = true;
            _actionCenterProvider.SendCurrentState();
            Log.Debug($"[ProcessLogic: disconnect complete, internalstate '{_internalState}']");
        }

        /// <summary>
        /// An incompatible driver API is only logged and the loop continues. A driver malfunction
        /// queues a logout that keeps credentials and carries the error text to the next login
        /// pass.
        /// </summary>
        public void ProcessTunDriver(Time currentTime)
        {
            try
            {
                _tunDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (TunDriverMalfunctionException e)
            {
                Log.Error("Error in TUN driver. Error: " + e.Message);
                HandleOnLogout(false, new ErrorMessage(e.Message));
            }
        }

        /// <summary>
        /// The field is read once into a local, so the state applied and the one compared during
        /// clearing are the same object. A queued disconnect first cleans up the action center. The
        /// queued value is cleared even if the current state refuses the transition.
        /// </summary>
        private void UpdateToQueuedState()
        {
            var queuedState = _queuedState;
            if (queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{queuedState}']");

            if (queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            UpdateInternalState(queuedState);
            // Cleared only if no other state was queued meanwhile, which is then applied next pass.
            Interlocked.CompareExchange(ref _queuedState, null, queuedState);
        }

        /// <summary>
        /// A ready signal while idle queues the first login. In any other state the UI is treated
        /// as reconnecting: notifications are re-enabled and the current state is resent.
        /// </summary>
        private void HandleOnReady(ReadyParams readyParams)
        {
            Log.Info("UI connected.");
            _userApprovalLogic.ShowUserApprovalIfNeeded();
            _shouldAutoLogin = readyParams.AutoLogin;

            if (_internalState is IdleState)
            {
                _queuedState = new LoggingInState(this);
                return;
            }

            _actionCenterProvider.ShouldNotifyConsumer = true;
            _actionCenterProvider.SendCurrentState();
        }

        /// <summary>
        /// Re-enables notifications and drops any pending transition that has not yet been applied.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _queuedState = null;
        }

        /// <summary>
        /// Shared entry for logout from the UI, controller, TUN driver errors and idle sign-out.
        /// The consumer stays muted until ProcessDisconnecting unmutes it, and the transition
        /// happens on the next loop pass.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            _actionCenterProvider.ShouldNotifyConsumer = false;
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _logoutErrorMessage = errorMessage;
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Erases stored secrets and settings without changing the current state.
        /// </summary>
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Only AutoStart and the profile display name are persisted from the received settings.
        /// </summary>
        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.DisplayName = settings.Profile.DisplayName;
        }

        /// <summary>
        /// When login logic exists, login restarts with the URL. Otherwise the URL is stored and
        /// handed to the next login logic by PrepareState.
        /// </summary>
        private void HandleOnEncodedMimeUrlInvoked(string url)
        {
            if (_loginLogic == null)
            {
                _mimeUrl = url;
            }
            else
            {
                _loginLogic.Restart(url);
            }
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Restarts the connecting-status timeout when signed in so the connections get a full
        /// timeout again, then resends the connection status.
        /// </summary>
        private void HandleOnReinitializeConnections()
        {
            Log.Info("Site connections will be reinitialized.");

            // Outside a signed-in session there is no TUN driver logic and nothing to reinitialize.
            _tunDriverLogic?.ReinitializeConnections();

            if (_internalState is LoggedInState loggedInState)
            {
                loggedInState.ResetTimeout(_settingsManager.TimeoutSettings.ConnectingStatusTimeout);
            }

            NotifyNewState(_internalState);
        }

        private void HandleOnConfirmVersionUpdateInvoked()
        {
            _versionUpdateLogic.ConfirmVersionUpdate();
        }

        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        /// <summary>
        /// The current state decides whether the move is allowed. If refused, nothing changes and
        /// nothing is sent. ProcessLoggingIn passes updateUi false to send the status only after
        /// its first sub-logic round.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"[UpdateInternalState: newLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (!updateUi)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// Forces notification on so the connection status reaches the consumer even while muted.
        /// Exceptions from the setter are swallowed, and the previous flag is restored afterwards.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            var notify = _actionCenterProvider.ShouldNotifyConsumer;
            try
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
            }

            _actionCenterProvider.ShouldNotifyConsumer = notify;
        }

        /// <summary>
        /// Needs _loginData for the controller URL, so it must run before the disconnecting state
        /// is discarded.
        /// </summary>
        private void ClearLoginSettings()
        {
            UpdateDisplayName(string.Empty, string.Empty, string.Empty);

            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// Counts connected sites in the current list. With three sites, zero connected gives None,
        /// two give Partially and three give All. An empty list also gives None.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var services = _sitesLogic.GetSites(_tunDriverLogic.TunSettings.Connected);
            var nrOfConnectedSites = services.Count(service => service.Connected);

            if (nrOfConnectedSites == 0)
            {
                return ConnectedSitesStatus.None;
            }

            if (nrOfConnectedSites != services.Count)
            {
                return ConnectedSitesStatus.Partially;
            }

            return ConnectedSitesStatus.All;
        }

        /// <summary>
        /// The UI is told only when the site list actually changed. The cached list is not replaced
        /// while the UI is muted, so a change made then is told on the next pass.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites(_tunDriverLogic.TunSettings.Connected);

            if (!Site.AreSitesEqual(sites, _currentSites))
            {
                _actionCenterProvider.Sites = sites;
            }

            if (_actionCenterProvider.ShouldNotifyConsumer)
            {
                _currentSites = sites;
            }
        }

        /// <summary>
        /// Signs out on idle while keeping credentials, with a localized notice as the logout
        /// error.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }
    }
}
