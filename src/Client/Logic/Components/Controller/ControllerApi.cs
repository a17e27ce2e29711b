/*
 * Wraps ControllerCoreApi with client-side state: each call takes the CA certificate, claims token
 * or on-boarding cookie from the injected providers and storage, forwards the request to CoreApi,
 * and writes tokens, cookies and settings back. UpdateClaimsToken authenticates and passes the
 * response to HandlePostAuthentication, which stores the new claims token, refreshes the DNS, FIPS
 * and inactivity values (raising change events only when a value differs), and starts the device
 * claims update. Entitlement, VPN certificate, OTP and password calls then read the claims token
 * stored by that step, and a successful OTP or password check replaces it.
 * MigrateNextCaCertificate swaps in a stored next CA certificate when the current one is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility.Json;


namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerApi : IRemedyActionHandler, IControllerApi
    {
        /// <summary>
        /// Holds on-boarding cookies, next CA certificates and client certificates, keyed by the
        /// names built in this class and in ControllerCertificate.
        /// </summary>
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Shared holder of the current claims token and authorization data; most methods here read
        /// it and several overwrite it.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        public bool IsInitialized => CoreApi.IsInitialized;
        public ControllerCoreApi CoreApi { get; }
        public bool FipsEnabled { get; private set; }
        public DnsSettings DnsSettings { get; private set; }
        public int InactivityTimeoutMinutes { get; private set; }
        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        public event DnsSettingsChanged OnDnsSettingsChanged;

        /// <summary>
        /// Creates the controller API over secure storage and the certificate and token providers.
        /// </summary>
        public ControllerApi(ISecureStorage secureStorage, ICertificateProvider certificateProvider, ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler, int connectionTimeout)
        {
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        /// <summary>
        /// After this reset FipsEnabled is false, so a later response with FipsEnabled false raises
        /// no OnFipsEnabledChanged, while true raises it; InactivityTimeoutMinutes keeps its last
        /// value.
        /// </summary>
        public void CleanUp()
        {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default;
            FipsEnabled = default;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl)
        {   
            return CoreApi.RetrieveProviderNames(controllerUrl, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        public PostAuthenticationResponse UpdateClaimsToken(DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info($"Retrieving claims token.");

            var caCert = _certificateProvider.CaCertificate;
            
            // The final true argument selects the current key format; it may return null, and then
            // no cookie is read or stored.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, deviceInfo, true);
            string onBoardingCookie = null;
            
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                    
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);

                // On a miss, the key built with false (the old format) is tried, and a cookie
                // found there is copied under the current key so the next lookup hits directly.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    var oldOnBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, deviceInfo, false);
                    onBoardingCookie = _secureStorage.FetchOnBoardingCookie(oldOnBoardingKey);
                        
                    if (!string.IsNullOrEmpty(onBoardingCookie))
                    {
                        Log.Info($"Found on-boarding cookie with old format. Migrate to new format.");
                        _secureStorage.StoreOnBoardingCookie(onBoardingKey, onBoardingCookie);
                    }
                    else
                    {
                        Log.Info($"No on-boarding cookie found.");
                        // Turns an empty string from storage into null, so the claims request gets
                        // either a non-empty cookie or null.
                        onBoardingCookie = null;
                    }
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }
            
            // The existing claims token is sent along with the cookie; the response carries the
            // replacement token.
            var tokenResponse = CoreApi.GetClaimsToken(provider, deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            
            var response = HandlePostAuthentication(tokenResponse, onBoardingKey);

            // Runs only after HandlePostAuthentication completes; an exception from the request or
            // the handling leaves the provider's token in place.
            provider.DiscardToken();

            return response;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info($"Retrieving entitlement tokens.");

            // Sends both the claims token and the untrusted device claims token held by the claims
            // handler.
            var authData = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);
            // Stored authorization data is replaced only when at least one token came back; an
            // empty result is returned to the caller but keeps the earlier data.
            if (authData.Tokens.Count > 0)
            {
                Log.Info($"{authData.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (var uiInfo in authData.UiInfos)
                {
                    Log.Info($"Entitlements for '{uiInfo.SiteName}': {string.Join(", ", uiInfo.Entitlements.Select(e => e.DisplayName))}");
                }
                _tokenProvider.AuthorizationData = authData;
            }

            return authData;
        }

        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"Retrieving VPN certificate.");

            // Without a distinguished name no storage name can be built, so the claims token is
            // marked expired and the request is skipped; a null claims token takes the same path.
            if (string.IsNullOrEmpty(_tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }
            
            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn($"[InternalProcess: {nameof(RetrieveVpnCertificate)} failed]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Relies on UpdateVpnCertificate having checked that the claims token and its
        /// distinguished name are present.
        /// </summary>
        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name is the one ControllerCertificate uses, so ClientCertificateExists
            // finds the certificate stored through this call.
            var certStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage, certStorageName);
        }

        /// <summary>
        /// Updates previously received tokens with the value received from the authentication response
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse,
            string onBoardingKey)
        {
            var postAuthResponse = new PostAuthenticationResponse();

            // A new cookie is stored only when the caller had a key; with a null key a returned
            // cookie is dropped.
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthResponse.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                     $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");
            
            // The claims token is stored before the settings updates, so handlers of the DNS and
            // FIPS events already see the new token.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;
            UpdateDnsSettings(authenticationResponse);
            UpdateFipsSettings(authenticationResponse.FipsEnabled);
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // Scripts the handler asks for are fetched with the token from this response, passed
            // in as a callback.
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums, 
                scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload));
            return postAuthResponse;
        }

        /// <summary>
        /// Tries to migrate the certificate stored for the controller. If there is a stored
        /// next CA for the given controller, it replaces the current CA.
        /// </summary>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");

            var nextCaCert = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            // With no next CA the force-update flag is cleared and the caller gets false.
            if (nextCaCert == null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // CoreApi is re-initialized with the next CA before the storage migration, so it
            // trusts that CA from here on.
            CoreApi.Initialize(controllerUrl, nextCaCert);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            var currentPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCert);
            
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentPrefix, nextPrefix);
            _certificateProvider.CaCertificate = nextCaCert;
            // Requests a fresh VPN certificate, since stored entries now sit under the next CA's
            // prefix.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                // The stored password is sent only when the provider is a CredentialProvider;
                // otherwise null is passed.
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);

                // A null seed, an IOException or an HttpException all end in false; any other
                // exception reaches the caller.
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. " +
                          $"Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            }
            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization " +
                          $"has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// canceled is read only after the controller answers, so a cancel recorded by then
        /// discards the new token, and the stored token stays unchanged.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the request asks for it, the stored password is sent as the OTP value, or null
            // for providers that are not CredentialProvider.
            if (info.SendPassword)
            {
                info.Otp = (identityProvider as CredentialProvider)?.Credentials.Password;
            }

            try
            {
                var claimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                if (canceled)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} " +
                             $"but the OTP was canceled by user, so discarding it.");
                    return;
                }
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return;
                }
                // A null token with no cancel is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string serverError = null;
                if (e.StatusCode == 401)
                {
                    // Only 401 responses have their body parsed for a server message; for other
                    // codes serverError stays null.
                    serverError = e.Body.ToObject<ControllerErrorContract>().Message;
                }

                // When the request carries a State, a 401 or 500 raises
                // RadiusReinitializeException instead of the usual error, passing along the server
                // message if one was parsed.
                if (info.State != null)
                {
                    if (e.StatusCode == 401 || e.StatusCode == 500)
                    {
                        throw new RadiusReinitializeException(e, serverError);
                    }
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                var isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The shown message depends on whether the OTP was push, FIDO2 or plain, and on
                // whether the status counts as invalid input; the server text travels separately.
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput), serverError, isInvalidInput);
            }
        }
        
        /// <summary>
        /// Unlike ValidateOtp, failures here are returned through errorMessage with false rather
        /// than thrown; only exceptions other than HttpException and IOException escape.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }
            try
            {
                var claimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);

            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. " +
                            $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                var cause = DisplayMessages.InternalError;
                // For invalid-input statuses the message follows the credential sent, checked in
                // order SAML token, then signed data, then password; with both a SAML token and
                // signed data set, SamlFailed wins. Other statuses keep InternalError.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        cause = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        cause = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        cause = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(cause);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            return false;

        }
        /// <summary>
        /// Builds settings from the response's servers, search domains and local-request flag and
        /// replaces the current ones only when they differ, so repeated identical responses raise
        /// no OnDnsSettingsChanged.
        /// </summary>
        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            var dnsSettings = new DnsSettings(authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests);

            if (DnsSettings.Equals(dnsSettings))
            {
                return;
            }

            DnsSettings = dnsSettings;
            OnDnsSettingsChanged?.Invoke();
        }

        /// <summary>
        /// The event receives the new value and fires only on a change, for example false to true
        /// after CleanUp.
        /// </summary>
        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());
            if (FipsEnabled == fipsEnabled)
            {
                return;
            }

            FipsEnabled = fipsEnabled;
            OnFipsEnabledChanged?.Invoke(fipsEnabled);
        }
    }
}
