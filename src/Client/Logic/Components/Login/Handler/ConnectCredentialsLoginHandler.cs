/*
 * Runs the username and password step of logging in to the controller. DefaultActionData fills the
 * action from the provider's remember-me flag and any credentials in secure storage. HandleInput
 * checks the input, puts the credentials on the provider and calls the base Login. Success and the
 * on-boarding OTP case both save settings through StoreSettings, then finish in the LoggingIn or
 * OnBoardingOtp state. Errors from the controller go onto the action, and the user is asked for
 * input again.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISettingsManager _settingsManager;
        private readonly CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData, CredentialProvider provider)
            : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            // The remember-me flag and storage availability are read fresh each time the action is
            // filled, so the form shows the current state rather than the last submission.
            action.RememberMe = _provider.RememberMe();
            action.CredentialStorageAvailable = _secureStorage.Available();
            // FetchCredentials may return null, and the null-conditional reads then leave Username
            // and Password null, giving an empty form.
            var credentials = _secureStorage.FetchCredentials();
            action.Username = credentials?.Username;
            action.Password = credentials?.Password;
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider.DisplayName;
        }

        protected override string AutoLoginText(CredentialsLoginAction action)
        {
            return string.Format(DisplayMessages.AutoLoginCredentialsStatusMessage, action.Username);
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // A service installation always allows auto-login and ignores allowAutoLogin.
            // Otherwise the caller must allow it and remember-me must be on: with allowAutoLogin
            // true and RememberMe false the result is false.
            return _settingsManager.IsService || (allowAutoLogin && _provider.RememberMe());
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
            action.CredentialsErrorMessage = null;
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            var username = action.Username;
            var password = action.Password;
            // A missing username or password never reaches the controller. The user gets the
            // generic authentication-failed message and no hint about which field was empty.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Log.Debug("No credentials provided.");
                action.CredentialsErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                RequestNewInput(action, false);
                return;
            }
            var credentials = new Credentials(username, password);
            // The credentials stay on the provider even if the login below fails.
            _provider.Credentials = credentials;
            try
            {
                Login();
                // Settings are saved only after Login returns, so a failed attempt neither stores
                // nor removes credentials.
                StoreSettings(action, credentials);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // The on-boarding OTP path saves the settings before fetching the seed. If
                // fetching the seed fails, the settings stay saved while the user is sent back to
                // the form.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                StoreSettings(action, credentials);
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException onBoardingError)
                {
                    action.ErrorMessage = onBoardingError.UiError.GlobalError;
                    action.CredentialsErrorMessage = onBoardingError.UiError.LocalError;
                    RequestNewInput(action, false);
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.UiError.GlobalError;
                action.CredentialsErrorMessage = e.UiError.LocalError;
                RequestNewInput(action, false);
            }
        }

        /// <summary>
        /// A service installation saves nothing. Otherwise the remember-me flag and the selected
        /// provider are always saved. With remember-me on, the client certificate and the
        /// credentials are stored. With it off, any stored credentials are removed, so
        /// DefaultActionData has nothing to prefill next time.
        /// </summary>
        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            if (_settingsManager.IsService)
            {
                return;
            }
            _provider.SetRememberMe(action.RememberMe);
            _settingsManager.SetSelectedProvider(_provider);
            if (action.RememberMe)
            {
                StoreLoginDetails();
                _secureStorage.StoreCredentials(credentials);
            }
            else
            {
                _secureStorage.RemoveCredentials();
            }
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            // Cancelling goes back to choosing an identity provider.
            Finish(LoginState.IdentityProvider);
        }
    }
}
