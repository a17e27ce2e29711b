/*
 * Drives signing in to a controller. SetNewController binds a controller URL, fetches its CA
 * certificate and initializes the core API with it. Login then runs three steps in order: it gets
 * the claims token, fetches the entitlement tokens and gets the VPN certificate. The URL, identity
 * provider and device info sit in fields that later calls read, so SetNewController must run
 * before Login, and Login must store the provider and device before the entitlement, VPN and
 * on-boarding OTP calls pass their checks. Most transport, HTTP, certificate and parsing failures
 * become ErrorMessageException with a display message. For the failures Login catches, it clears
 * the partly filled token state before rethrowing.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Log = Shared.Debug.Log;
using JsonSerializer = Shared.Utility.Json.Serializer;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi
    {
        /// <summary>
        /// Set only by SetNewController and read by the login, provider and certificate calls.
        /// EnsureOperationValid throws while it is null, and CleanUp resets it.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// This field and _deviceInfo are taken from the LoginData of the last Login call.
        /// EnsureOperationValid(true) requires both, and the on-boarding OTP calls reuse them.
        /// </summary>
        private IdentityProvider _identityProvider;
        private DeviceInfo _deviceInfo;

        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Forgets the bound controller, provider and device, so EnsureOperationValid fails until
        /// SetNewController and Login run again. It also resets the underlying controller API.
        /// </summary>
        public void CleanUp()
        {
            _controllerUrl = null;
            _identityProvider = null;
            _deviceInfo = null;
            _controllerApi.CleanUp();
        }
        /// <summary>
        /// Drops the claims token, the authorization data and the certificate provider's login
        /// tokens, so a failed login does not keep a partial token set.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false, only the URL from SetNewController is required. With checkAll true,
        /// the identity provider and device info stored by Login must also be present. Each missing
        /// piece is logged and raises a message-less InvalidOperationException.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if(_controllerUrl == null)
            {
                Log.Error("Login called without settings controller Url");
                throw new InvalidOperationException();
            }
            if (!checkAll)
            {
                return;
            }
            if (_identityProvider == null)
            {
                Log.Error("Login called without settings identity provider");
                throw new InvalidOperationException();
            }
            if (_deviceInfo == null)
            {
                Log.Error("Login called without settings device info");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The out parameter receives the freshly retrieved certificate, or null when
        /// initialization rejected it and the next CA was migrated instead. On any exception the
        /// method throws and the caller gets no value.
        /// </summary>
        public void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // Stored before any network call, so the URL stays bound even when the checks below
            // throw.
            _controllerUrl = controllerUrl;
            Log.Debug(string.Format("[SetControllerUrl: hostInfo '{0}']", controllerUrl));

            try
            {
                // When this returns null, initialization falls back to the certificate provider's
                // current CaCertificate.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);

                // controller set up check with the newly retrieved certificate
                try
                {
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // A rejected certificate is not reported back as new. If migrating to the next
                    // CA fails, the user sees the invalid-certificate message. A
                    // CertificateInvalidException thrown while migrating goes to the outer catch
                    // below.
                    newCertificate = null;
                    if (!_controllerApi.MigrateNextCaCertificate(controllerUrl))
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
                }
            }
            catch (ApiVersionIncompatibleException exception)
            {
                newCertificate = null;
                Log.Error(
                    string.Format("Incompatible API version with controller '{0}'. Details: {1}]", controllerUrl, exception.Message));
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException exception)
            {
                Log.Error(
                    string.Format(
                        "SSL certificate of controller '{0}' was not accepted even with the next CA. Details: {1}",
                        controllerUrl, exception.Message));
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (HttpException ex)
            {
                // A status below 500, for example 404, means the host answered but refused, so the
                // user is told it is not a controller. A status of 500 or above is shown as an
                // internal error.
                if (ex.StatusCode < 500)
                {
                    Log.Error(string.Format(
                        "Request to controller '{0}' during provider name retrieval has been rejected with {1}.",
                        _controllerUrl, ex.StatusCode));
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error(string.Format(
                       "Request to controller '{0}' during CA certificate retrieval.",
                       controllerUrl) +
                   string.Format(
                       " Reason: (HTTP {0}) {1}",
                       ex.StatusCode, ex.Message));
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.IO.IOException exc)
            {
                // The raw I/O message is passed to the user unchanged.
                Log.Error(string.Format(
                    "First connection to controller '{0}' has failed. Details: {1}", controllerUrl, exc.Message));
                throw new ErrorMessageException(exc.Message);
            }
        }

        /// <summary>
        /// Requires SetNewController first. The three steps run in order, and each runs only if the
        /// previous one returned.
        /// </summary>
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            EnsureOperationValid();
            // Stored before the try so that RetrieveEntitlementToken and UpdateVpnToken pass
            // EnsureOperationValid(true). CleanLoginTokens leaves these fields set, so they
            // survive a failed login for ValidateOnBoardingOtp.
            _identityProvider = loginData.IdentityProvider;
            _deviceInfo = loginData.DeviceInfo;

            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                // Already carries a user-facing message, so it is rethrown unchanged once the
                // tokens are cleared.
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException exception)
            {
                Log.Error(
                    string.Format("Incompatible API version with controller '{0}' on login. Details: {1}]", _controllerUrl, exception.Message));
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException ex)
            {
                // The identity provider is given the redirect location before the exception is
                // rethrown to the caller.
                Log.Info("Redirection to an external identity provider is received. URL: " + ex.Location);
                _identityProvider.SeeOther(ex.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                // LoginController raises this when the controller asks for an OTP. Only tokens are
                // cleared, so ValidateOnBoardingOtp can still use the stored provider and device.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException exception)
            {
                // Arrives here when LoginController could not migrate to the next CA after a
                // certificate rejection.
                Log.Error(
                    string.Format("SSL certificate of controller '{0}' is not accepted. Reason: {1}", _controllerUrl, exception.Message));
                CleanLoginTokens();
                throw new ErrorMessageException(exception.Message);
            }
        }

        /// <summary>
        /// Gets the claims token and turns each failure into one of the exception types that Login
        /// handles. The specific HTTP catches come before HttpException, which reports every other
        /// HTTP status as an internal error.
        /// </summary>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProviderName);

            // Runs on every attempt, including the retry after a CA migration, so each request
            // starts without stale login tokens.
            _certificateProvider.CleanLoginTokens();

            try
            {
                var postAuthResponse = _controllerApi.UpdateClaimsToken(loginData.DeviceInfo, loginData.IdentityProvider);
                // A password warning becomes a consumable on loginData, with the list created on
                // first use, so it returns to the caller with the login data.
                if (postAuthResponse.PasswordWarning != null)
                {
                    if (loginData.Consumables == null)
                        loginData.Consumables = new System.Collections.Generic.List<IConsumable>();
                    loginData.Consumables.Add(new PasswordWarningConsumable(postAuthResponse.PasswordWarning.Message, postAuthResponse.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // A rejected certificate gets a retry with the next CA, whose failures are
                // converted like the first attempt's.
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                    throw;
                LoginController(loginData, authenticationDisplayMessage);
            }
            catch (HttpSeeOtherException)
            {
                throw;
            }
            catch (HttpNotAcceptableException exception)
            {
                // A not-acceptable reply is treated as an API version mismatch, which Login turns
                // into the API-incompatible message.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (System.IO.IOException e)
            {
                Log.Error(string.Format(
                    "Connection to controller '{0}' during login has failed. Reason: {1}", _controllerUrl, e.Message));
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(string.Format(
                    "Authentication to '{0}' failed on first login.", _controllerUrl));
                // The caller-supplied authentication-failed text is used both for the log and for
                // the user message.
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed, true);
            }
            catch (HttpPreconditionFailedException exception)
            {
                // The body is read as an on-boarding error. When OtpRequired is set, the OTP
                // prompt text leaves in OnBoardingOtpException instead of an error.
                var errorResponse = JsonSerializer.ToObject<OnBoardingRestErrorContract>(exception.Body);

                if (errorResponse.OtpRequired)
                {
                    throw new OnBoardingOtpException { OtpMessage = errorResponse.OtpMessage };
                }

                Log.Warn(string.Format(
                    "On-boarding failed on the controller '{0}'. ", _controllerUrl) + errorResponse.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException ex)
            {
                Log.Error(string.Format(
                    "Request to controller '{0}' during login has been rejected. Reason: (HTTP {1}) {2}", _controllerUrl,
                    ex.StatusCode, ex.Message));
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException exception)
            {
                throw new ErrorMessageException(exception.Message);
            }
            catch (ArgumentException exception)
            {
                // The exception text is appended in parentheses to the contact-administrator
                // message.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")", true);
            }
            catch (FormatException exception)
            {
                // The parse details go only to the log, and the user gets the generic
                // contact-administrator text.
                Log.Error($"JSON parsing error. {exception}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, true);
            }
        }

        /// <summary>
        /// At least one entitlement token is required, and an empty list ends the login with the
        /// no-entitlement message. On success, any message of the day is queued on loginData.
        /// </summary>
        public void RetrieveEntitlementToken(LoginData loginData)
        {
            EnsureOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData authorizationData = _controllerApi.UpdateEntitlementTokens();

                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    ParseMotd(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (System.IO.IOException e)
            {
                Log.Error(string.Format(
                    "Retrieving new entitlement token from '{0}' during login has failed. Reason: {1}", _controllerUrl,
                    e.Message));
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn(string.Format("The user license limit has been reached on the controller '{0}'.", _controllerUrl));
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException ex)
            {
                Log.Error(string.Format(
                    "Retrieving entitlement token from controller '{0}' during login has been rejected. Reason: (HTTP {1}) {2}",
                    _controllerUrl, ex.StatusCode, ex.Message));
                throw new ErrorMessageException(ex.Message);
            }
            catch (FormatException exception)
            {
                Log.Error($"JSON parsing error. {exception}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, true);
            }
        }

        /// <summary>
        /// A null or empty message adds nothing. Otherwise a full-screen MOTD consumable is
        /// appended after any password warning that LoginController queued.
        /// </summary>
        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            if (string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
                return;
            if (loginData.Consumables == null)
                loginData.Consumables = new System.Collections.Generic.List<IConsumable>();
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
        }

        /// <summary>
        /// If UpdateVpnCertificate returns false, login ends with the generic login-failed message.
        /// I/O and HTTP failures pass their own message text to the user.
        /// </summary>
        private void UpdateVpnToken()
        {
            EnsureOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info("Vpn certificate could not be retreived during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (System.IO.IOException e)
            {
                Log.Error(string.Format(
                    "Retrieving vpn certificate from controller '{0}' during login has failed. Reason: {1}",
                    _controllerUrl, e.Message));
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException ex)
            {
                Log.Error(string.Format(
                    "Retrieving vpn certificate from controller '{0}' during login has been rejected. Reason: (HTTP {1}) {2}",
                    _controllerUrl, ex.StatusCode, ex.Message));
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Sends the OTP for an on-boarding that LoginController interrupted, using the provider
        /// and device stored by Login. The seed type shapes the request: a RADIUS challenge adds
        /// its state, and a seed with a timeout passes it, otherwise 0.
        /// </summary>
        public void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled)
        {
            EnsureOperationValid(true);
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push seed with SendPassword, the stored password replaces the OTP
                // argument, but only for a credential-based provider.
                if (((seed as PushOtp)?.SendPassword ?? false) && _identityProvider is CredentialProvider provider)
                {
                    otp = provider.Credentials.Password;
                }
                string radiusState = (seed as RadiusChallenge)?.State;
                var authResponse = _controllerApi.CoreApi.OnBoardWithOtp(_identityProvider, _deviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                // This key includes the device id. It is null when the provider supplies no
                // distinguished key.
                string onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, _identityProvider, _deviceInfo, true);
                // When the key is null, the response is handled normally even if the user
                // canceled.
                if (canceled && onBoardingCookieKey != null)
                {
                    // Store cookie, discard the rest.
                    // The backend might give us a sign to sign out, which could interfere while we are on the otp screen
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, authResponse.OnBoardingCookie);
                    return;
                }
                Log.Info("Successfully on-boarded with OTP.");

                // The cookie key passed on here may be null when the provider has no on-boarding
                // cookie.
                _controllerApi.HandlePostAuthentication(authResponse, onBoardingCookieKey);
            }
            catch (System.IO.IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException exc) when (!(exc is HttpPreconditionFailedException))
            {
                string message = null;
                // Only a 401 body is parsed for a controller message, which then goes along with
                // either exception below.
                if (exc.StatusCode == 401)
                {
                    message = JsonSerializer.ToObject<ControllerErrorContract>(exc.Body).Message;
                }
                // With an active RADIUS challenge, a 401 or 500 raises RadiusReinitializeException
                // instead of the usual OTP error.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State))
                {
                    if (exc.StatusCode == 401 ||
                        exc.StatusCode == 500)
                    {
                        throw new Controller.Exceptions.RadiusReinitializeException(exc, message);
                    }
                }
                Log.Error(string.Format(
                    "Request to controller during on-boarding OTP authentication has been rejected. Reason: (HTTP {0}) {1}",
                    exc.StatusCode, exc.Message));
                // Invalid-input statuses count as global. For example, a push seed with a global
                // status yields AdditionalAuthenticationFailed, while a non-global status yields
                // InternalError whatever the seed.
                bool global = HttpResponseCode.IsHttpErrorInvalidInput(exc.StatusCode);
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, global), message, global);
            }
            catch (ArgumentException exception)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")", true);
            }
            catch (FormatException exception)
            {
                Log.Error($"JSON parsing error. {exception}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, true);
            }
        }

        /// <summary>
        /// Relies on SetNewController and Login having stored the URL, device and provider, and
        /// does not check them first.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_controllerUrl, _deviceInfo, _identityProvider);
        }

        /// <summary>
        /// The provider names are logged, and the list is returned as received. Status handling
        /// matches SetNewController: below 500 means not a controller, and 500 or above means an
        /// internal error.
        /// </summary>
        public System.Collections.Generic.List<IdentityProvider> GetProviders()
        {
            try
            {
                var providerList = _controllerApi.RetrieveProviderNames(_controllerUrl);

                var providerNames = providerList.Select(provider => provider.Name);
                Log.Info("Provider names: " + providerNames.ToArrayString());

                return providerList;
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode < 500)
                {
                    Log.Error(string.Format(
                        "Request to controller '{0}' during provider name retrieval has been rejected with {1}.",
                        _controllerUrl, ex.StatusCode));
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error(string.Format(
                        "Request to controller '{0}' during provider name retrieval.",
                        _controllerUrl) +
                    string.Format(
                        " Reason: (HTTP {0}) {1}",
                        ex.StatusCode, ex.Message));
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// These lookups are delegated directly, without the error translation used elsewhere.
        /// </summary>
        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return _controllerApi.FetchIdentityProviderById(id);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return _controllerApi.FetchIdentityProviderByName(name);
        }

        /// <summary>
        /// Both certificate calls act on the controller URL bound by SetNewController.
        /// </summary>
        public void StoreClientCertificate()
        {
            _certificateProvider.StoreClientCertificate(_controllerUrl);
        }

        public void RemoveClientCertificate()
        {
            _certificateProvider.RemoveClientCertificate(_controllerUrl);
        }
    }
}
