/*
 * Builds the handler for each step of the login flow. The shared services are passed in once
 * through the constructor, and each handler gets only the ones it uses. Provider-specific handlers
 * are created by the identity provider held in the login data. The on-boarding OTP handler is
 * chosen by the runtime type of the seed. Every Create method except CreateFromProvider constructs
 * a new handler on each call.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        /// <summary>
        /// Passed only to the identity provider in CreateFromProvider. No handler built directly
        /// here receives it.
        /// </summary>
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ActionCenter _actionCenter;
        private readonly ControllerLoginApi _controllerLoginApi;
        /// <summary>
        /// Used only by the FIDO2 on-boarding handler.
        /// </summary>
        private readonly IFIDO2Communication _fido2Communication;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi, IFIDO2Communication fido2Communication)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _actionCenter = actionCenter;
            _controllerLoginApi = controllerLoginApi;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// Construction is delegated to the selected identity provider, so the handler type
        /// returned depends on its CreateLoginHandler. loginData.IdentityProvider must be set
        /// before this is called.
        /// </summary>
        public ILoginHandler CreateFromProvider(LoginData loginData)
        {
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _controllerLoginApi, _providerHandlerFactory,
                _settingsManager, _secureStorage, loginData);
        }

        public DisplayNameLoginHandler CreateDisplayNameHandler()
        {
            return new DisplayNameLoginHandler(_actionCenter, _settingsManager);
        }

        public ControllerUrlLoginHandler CreateControllerUrlLoginHandler(string providedControllerUrl,
            LoginData loginData)
        {
            return new ControllerUrlLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager,
                _secureStorage, loginData, providedControllerUrl);
        }

        public TrustCertificateLoginHandler CreateTrustCertificateLoginHandler(LoginData loginData)
        {
            return new TrustCertificateLoginHandler(_actionCenter, _secureStorage, loginData);
        }

        public IdentityProviderLoginHandler CreateIdentityProviderLoginHandler(LoginData loginData)
        {
            return new IdentityProviderLoginHandler(_actionCenter, _controllerLoginApi, _settingsManager, loginData);
        }

        /// <summary>
        /// Type patterns never match null. A PushOtp seed gets the push handler, and a FIDO2Otp
        /// seed gets the FIDO2 handler, which also needs the FIDO2 communication service. Any other
        /// seed, including a null one, gets the plain OTP handler.
        /// </summary>
        public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData, LoginState previousState)
        {
            var provider = loginData.IdentityProvider;
            switch (loginData.OnBoardingOtpSeed)
            {
                case PushOtp _:
                    return new OnBoardingOtpPushLoginHandler(_actionCenter, _controllerLoginApi, provider, loginData, previousState);
                case FIDO2Otp _:
                    return new OnBoardingOtpFIDO2LoginHandler(_actionCenter, _controllerLoginApi, _fido2Communication, provider, loginData, previousState);
                default:
                    // Unlike the other two constructors, this one takes loginData before provider.
                    return new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, loginData, provider, previousState);
            }
        }
    }
}
