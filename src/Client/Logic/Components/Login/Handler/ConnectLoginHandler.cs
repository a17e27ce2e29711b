/*
 * Base class for login steps that talk to the controller through IControllerLoginApi. It shares
 * the LoginData and the display messages that subclasses pass in. Login records any on-boarding
 * OTP message on LoginData before rethrowing the exception, so callers can branch to the OTP
 * state. Any other exception passes through unchanged.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : ILoginAction, new()
    {
        protected readonly IControllerLoginApi LoginApi;
        protected readonly LoginData LoginData;
        private readonly AuthenticationDisplayMessages _displayMessages;

        /// <summary>
        /// Subclasses that pass no messages get the default AuthenticationDisplayMessages. The SAML
        /// handler passes its own messages through the other constructor.
        /// </summary>
        protected ConnectLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, LoginData loginData)
            : this(actionCenter, loginApi, loginData, new AuthenticationDisplayMessages())
        {
        }

        protected ConnectLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
        {
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        protected void Login()
        {
            try
            {
                LoginApi.Login(LoginData, _displayMessages);
            }
            catch (Exceptions.OnBoardingOtpException e)
            {
                // The OTP message is stored before the rethrow, so LoginData holds it even if a
                // caller's catch does not copy it.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                throw;
            }
        }

        /// <summary>
        /// Only the client certificate is stored here, and only through the login API.
        /// </summary>
        protected void StoreLoginDetails()
        {
            LoginApi.StoreClientCertificate();
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed();
        }
    }
}
