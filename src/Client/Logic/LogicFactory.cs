/*
 * Builds the client's BusinessLogic together with the per-login factories it uses. The private
 * constructor creates one token provider, certificate provider, untrusted-claims handler and
 * controller API, and hands those same instances to every sub-factory, so all logics made later
 * share credentials and controller access. Each public entry point fixes the client type, update
 * logic and provider handler factory, then funnels into that constructor. CreateBusinessLogic can
 * then be called for each BusinessLogic, and every one reuses the shared set. The smaller
 * factories store their dependencies and combine them with per-login data, such as LoginData or a
 * site status provider, when Create is called.
 */
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Types;
using Shared.FIDO2;
using Shared.Service.Interfaces;


namespace Shared.Client.Logic
{
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        /// <summary>
        /// One action center is passed to the approval, login, user action, controller and client
        /// app components.
        /// </summary>
        private readonly ActionCenter _actionCenter;

        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;

        /// <summary>
        /// Read through the configuration on each access, so components get whatever the settings
        /// manager holds at the moment they are built.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        /// <summary>
        /// Proxy variant: Lite client type, with a fresh ProviderHandlerFactory and the caller's
        /// update logic.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, ITunDriver tunDriver, ActionCenter actionCenter,
                                         IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(appConfig,
                                    tunDriver,
                                    actionCenter,
                                    versionUpdateLogic,
                                    new ProviderHandlerFactory(),
                                    ClientType.Lite);
        }

        /// <summary>
        /// Mobile variant: Full client type and a caller-supplied provider handler factory, with a
        /// NullVersionUpdateLogic in place of real update logic.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, ITunDriver tunDriver, ActionCenter actionCenter,
                                          ProviderHandlerFactory providerHandlerFactory)
        {
            return new LogicFactory(appConfig, tunDriver, actionCenter, new NullVersionUpdateLogic(),
                                    providerHandlerFactory, ClientType.Full);
        }

        // Constructor for when we create a default TunDriver using the supplied text-based communication factory.
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory pipeFactory, ActionCenter actionCenter,
                            IVersionUpdateLogic updateLogic, ClientType clientType)
            : this(appConfig,
                   CreateDefaultTunDriver(pipeFactory),
                   actionCenter,
                   updateLogic,
                   new ProviderHandlerFactory(),
                   clientType)
        {
        }

        /// <summary>
        /// Builds the shared dependency graph in order, since each component needs those created
        /// above it. For example, CertificateProvider needs the token provider, and ControllerApi
        /// needs both of those plus the claims handler.
        /// </summary>
        private LogicFactory(AppConfiguration appConfig, ITunDriver tunDriver, ActionCenter actionCenter,
                             IVersionUpdateLogic versionUpdateLogic, ProviderHandlerFactory providerHandlerFactory,
                             ClientType clientType)
        {
            _appConfig = appConfig;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;

            // Various components and providers.
            _tokenProvider = new TokenProvider();
            // Takes its script timeout and claims update interval from the current timeout
            // settings, along with the client type. It is shared by the controller API, the user
            // action, sites and site status factories.
            var untrustedClaimsHandler = new UntrustedClaimsHandler(appConfig.SystemInformationProvider,
                                                                    appConfig.DemandClaimProvider,
                                                                    appConfig.DeviceScriptHandler,
                                                                    TimeoutSettings.RunScriptTimeout,
                                                                    TimeoutSettings.DeviceClaimsUpdateInterval,
                                                                    clientType);
            _certificateProvider = new CertificateProvider(appConfig.SecureStorage, _tokenProvider);
            // A single ControllerApi is the base of the login API, serves as the remedy action
            // handler for user actions, and is the API for the controller, site status and idle
            // logics.
            var controllerApi = new ControllerApi(SecureStorage, _certificateProvider, _tokenProvider,
                                                  untrustedClaimsHandler, TimeoutSettings.ConnectionTimeout);
            // The login API wraps the shared ControllerApi with the same certificate provider,
            // storage and token provider.
            var controllerLoginApi = new ControllerLoginApi(controllerApi, _certificateProvider, SecureStorage, _tokenProvider);

            // Login handlers get the provider handler factory, settings, storage, action center,
            // login API and FIDO2 channel. LoginLogicFactory below wraps this factory.
            var loginHandlerFactory = new LoginHandlerFactory(providerHandlerFactory, appConfig.SettingsManager,
                                                              appConfig.SecureStorage, actionCenter, controllerLoginApi, appConfig.FIDO2Communication);
            // Approval logic is built once and given to every BusinessLogic.
            _userApprovalLogic = new UserApprovalLogic(_actionCenter, appConfig.SettingsManager);

            // These are aggregate logics, and have knowledge of different types of logics, and instructs them to start logic at the right moment.
            _loginLogicFactory = new LoginLogicFactory(loginHandlerFactory);
            // Uses the caller's tun driver, which is the same one SitesLogicFactory talks through.
            _tunDriverLogicFactory = new TunDriverLogicFactory(tunDriver, _certificateProvider);
            _userActionLogicFactory = new UserActionLogicFactory(actionCenter, controllerApi, untrustedClaimsHandler,
                                                                 providerHandlerFactory, appConfig.FIDO2Communication);
            // IsService and DeviceInfo are read once here and kept by the factory.
            _controllerLogicFactory = new ControllerLogicFactory(
                SettingsManager.IsService, _appConfig.SystemInformationProvider.DeviceInfo, controllerApi,
                _actionCenter, providerHandlerFactory,
                _tokenProvider, _certificateProvider);

            // Keeps the TimeoutSettings reference obtained now for all later Create calls.
            _sitesLogicFactory = new SitesLogicFactory(tunDriver, appConfig.SettingsManager.TimeoutSettings,
                _tokenProvider, untrustedClaimsHandler, _certificateProvider);

            _siteStatusProviderFactory = new SiteStatusProviderFactory(_tokenProvider, _certificateProvider,
                                                                       controllerApi, untrustedClaimsHandler);

            // Whether the client runs as a service is captured here, and in each Create it decides
            // between the real and the null idle logic.
            _clientIdleLogicFactory = new ClientIdleLogicFactory(SettingsManager.IsService,
                                                                 controllerApi,
                                                                 _appConfig.SystemInformationProvider);

            // Client apps need only the action center at this point; the sources and interaction
            // providers are given per Create.
            _clientAppsFactory = new ClientAppsFactory(_actionCenter);
        }

        /// <summary>
        /// Each call builds a new BusinessLogic around the same factories and shared providers;
        /// waitForReady is passed through unchanged.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            return new BusinessLogic(_loginLogicFactory, _tunDriverLogicFactory, _userActionLogicFactory,
                                     _controllerLogicFactory, _sitesLogicFactory, _siteStatusProviderFactory,
                                     _clientIdleLogicFactory, _clientAppsFactory, _appConfig, _userApprovalLogic,
                                     _versionUpdateLogic, _tokenProvider, _actionCenter,
                                     _certificateProvider, _appConfig.SystemInformationProvider, waitForReady);
        }

        /// <summary>
        /// Builds a TunDriver that talks to a TunDriverRpcService over communication created from
        /// the given text communication factory.
        /// </summary>
        private static ITunDriver CreateDefaultTunDriver(ITextCommunicationFactory communicationFactory)
        {
            var service = new TunDriverRpcService();
            var communication = new TunDriverCommunication(service, communicationFactory);
            return new TunDriver(communication);
        }
    }

    /// <summary>
    /// Wraps LoginHandlerFactory so that callers can create LoginLogic objects from LoginData
    /// alone.
    /// </summary>
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        /// <summary>
        /// A controller URL handed in (a MIME or provided URL) starts the login at the controller
        /// step with that URL.
        /// </summary>
        public LoginLogic Create(LoginData loginData, bool autoLogin = false,
                                 string unparsedControllerUrl = null)
        {
            // loginData and autoLogin go to the LoginLogic constructor unchanged.
            var loginLogic = new LoginLogic(_loginHandlerFactory, loginData, autoLogin);
            if (unparsedControllerUrl != null)
            {
                // Any non-null value, including an empty string, triggers the restart; null leaves
                // the login logic as the constructor set it up.
                loginLogic.Restart(unparsedControllerUrl);
            }
            return loginLogic;
        }
    }

    /// <summary>
    /// Pairs the shared tun driver and certificate provider with a site status provider given per
    /// call.
    /// </summary>
    public class TunDriverLogicFactory
    {
        private readonly ITunDriver _tunDriver;
        private readonly ICertificateProvider _certificateProvider;

        public TunDriverLogicFactory(ITunDriver tunDriver, ICertificateProvider certificateProvider)
        {
            _tunDriver = tunDriver;
            _certificateProvider = certificateProvider;
        }

        public TunDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            // Each TunDriverLogic gets its own backoff timeout from the static
            // TimeoutSettings.CreateBackoffTimeout.
            return new TunDriverLogic(_tunDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
        }
    }

    /// <summary>
    /// Creates user action life-cycle logic for one login. Only the identity provider comes from
    /// LoginData; the rest is shared.
    /// </summary>
    public class UserActionLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        /// <summary>
        /// LogicFactory fills this with the shared ControllerApi.
        /// </summary>
        private readonly IRemedyActionHandler _actionHandler;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;

        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler actionHandler,
                                      UntrustedClaimsHandler untrustedClaimsHandler,
                                      ProviderHandlerFactory providerHandlerFactory,
                                      IFIDO2Communication fido2Communication)
        {
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        public UserActionLifeCycleLogic Create(LoginData loginData)
        {
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _actionHandler,
                                                _untrustedClaimsHandler, _providerHandlerFactory, _fido2Communication);
        }
    }

    /// <summary>
    /// Binds the shared action center to client app logic built from per-call app sources and user
    /// action interaction providers.
    /// </summary>
    public class ClientAppsFactory
    {
        private readonly ActionCenter _actionCenter;

        public ClientAppsFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public ClientAppLogic Create(IClientAppSourcesProvider appSourcesProvider,
                                     IUserActionInteractionProvider userActionInteractionProvider)
        {
            return new ClientAppLogic(appSourcesProvider, userActionInteractionProvider, _actionCenter);
        }
    }

    /// <summary>
    /// Holds the service flag, device info and shared controller components; Create adds the
    /// controller URL and identity provider from LoginData.
    /// </summary>
    public class ControllerLogicFactory
    {
        private readonly bool _isService;
        private readonly DeviceInfo _deviceInfo;
        private readonly ControllerApi _controllerApi;
        private readonly ActionCenter _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(bool isService, DeviceInfo deviceInfo, ControllerApi controllerApi,
                                      ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory,
                                      ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _deviceInfo = deviceInfo;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        public ControllerLogic Create(LoginData loginData)
        {
            // The service flag and device info are fixed at construction, while the controller URL
            // and identity provider come from each LoginData, so one factory serves successive
            // logins.
            return new ControllerLogic(_isService, loginData.ControllerUrl,
                                       loginData.IdentityProvider, _controllerApi, _deviceInfo,
                                       _actionCenter, _providerHandlerFactory, _tokenProvider, _certificateProvider);
        }
    }

    /// <summary>
    /// Builds site logics that reach gateways through the tun driver.
    /// </summary>
    public class SitesLogicFactory
    {
        private readonly ITunDriver _tunDriver;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(ITunDriver tunDriver, TimeoutSettings timeoutSettings,
                ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler,
                ICertificateProvider certificateProvider)
        {
            _tunDriver = tunDriver;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _certificateProvider = certificateProvider;
        }

        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            // Every Create makes a new text communication factory over the same tun driver, so
            // each SitesLogic's gateway logics get their own factory instance.
            var textCommunicationFactory = new TunDriverTextCommunicationFactory(_tunDriver);
            var gatewayLogicFactory = new GatewayLogicFactory(textCommunicationFactory, _timeoutSettings,
                                _tokenProvider, _untrustedClaimsHandler, _certificateProvider, siteStatusProvider, remedyConsumer);
            // The gateway logout timeout is read from the stored timeout settings at Create time.
            return new SitesLogic(gatewayLogicFactory, _timeoutSettings.GatewayLogoutTimeout);
        }
    }

    /// <summary>
    /// Creates a SiteStatusProvider per login from its controller URL and identity provider, plus
    /// the shared token, certificate, controller and claims components.
    /// </summary>
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// Held through the IUntrustedClaimsHandler interface, while SitesLogicFactory and
        /// UserActionLogicFactory keep the concrete UntrustedClaimsHandler.
        /// </summary>
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
                                         ControllerApi controllerApi, IUntrustedClaimsHandler untrustedClaimsHandler)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            return new SiteStatusProvider(loginData.ControllerUrl,
                                          loginData.IdentityProvider,
                                          _tokenProvider,
                                          _certificateProvider,
                                          _controllerApi,
                                          _untrustedClaimsHandler);
        }
    }

    /// <summary>
    /// Chooses the idle logic variant by the service flag given at construction.
    /// </summary>
    public class ClientIdleLogicFactory
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogicFactory(bool isService, ControllerApi controllerApi,
                                   ISystemInformationProvider systemInformationProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public IClientIdleLogic Create()
        {
            // In service mode a NullClientIdleLogic is returned, and the controller API and system
            // information are not passed on.
            if (_isService)
                return new NullClientIdleLogic();

            // Outside service mode the idle logic gets the shared controller API and system
            // information provider.
            return new ClientIdleLogic(_controllerApi, _systemInformationProvider);
        }
    }

}
