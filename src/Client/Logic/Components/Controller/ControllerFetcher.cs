/*
 * Implements the controller client over an injected REST fetcher, turning each operation into a
 * request whose location is an HTTP verb prefix joined to a fixed path, such as
 * "POST:/authentication/". Calls made for a signed-in device send an authorization header built
 * from the claims token, while provider lookup, CA certificate download and onboarding requests
 * send none. Every request goes through one helper that turns HttpNotAcceptableException into
 * ControllerApiVersionIncompatibleException, which the wrapping API uses to renegotiate the
 * version. Authentication replies are mapped into AuthenticationResponse, and OTP initialization
 * replies become seed objects through an extension keyed on the reply's type string. The instance
 * owns the REST fetcher and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Request paths; each is prefixed with "GET:" or "POST:" at its call site. The GET form of
        /// OTP initialization carries a {0} slot that OldInitializeOtpSeed replaces with the
        /// provider id.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";


        /// <summary>
        /// Owned by this instance and disposed in Dispose.
        /// </summary>
        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Set once a controller rejects the POST form of OTP initialization and never reset, so
        /// every later InitializeOtpSeed on this instance goes straight to the GET form.
        /// </summary>
        private bool _oldController = false;

        public ControllerFetcher(IRestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// Builds the header for authenticated calls. The claims token is always included, so
        /// claimsToken must not be null; the untrusted token, serialized by TokenParser, is added
        /// only when one is given.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            AuthTokenContract authorization;
            if (untrustedClaimsToken != null)
            {
                authorization = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                };
            }
            else
            {
                authorization = new AuthTokenContract { ClaimsToken = claimsToken.Token };
            }

            return new AuthorizationHeader { Authorization = CreateAuthorizationBearer(authorization) };
        }

        /// <summary>
        /// Serializes the contract to JSON, encodes it as UTF-8 and then Base64, and prefixes
        /// "Bearer ". For example, a 6-byte JSON text becomes 8 Base64 characters, giving "Bearer "
        /// followed by those 8.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var tokenJson = Serializer.ToJson(claimsTokenContract);
            var tokenBytes = Encoding.UTF8.GetBytes(tokenJson);
            return $"Bearer {Convert.ToBase64String(tokenBytes)}";
        }

        /// <summary>
        /// Wraps a single header into a one-element array; a null header becomes a null array
        /// rather than an array holding null.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, object header, int extraTimeout = 0) where TOut : new()
        {
            return Request<TOut, TIn>(location, data, header != null ? new[] { header } : null, extraTimeout);
        }

        /// <summary>
        /// Call sites passing one AuthorizationHeader come through the overload above; those
        /// passing new object[0] or no header reach this one directly. Only
        /// HttpNotAcceptableException is translated: its body is parsed into a controller error and
        /// attached to ControllerApiVersionIncompatibleException, with the original kept as inner
        /// exception. Other failures propagate unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, object[] headers = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, headers, extraTimeout);
            }
            catch (HttpNotAcceptableException ex)
            {
                var error = ControllerErrorContract.TranslateControllerHttpBody(ex.Body);
                throw new ControllerApiVersionIncompatibleException(ex.Message, ex, error);
            }
        }

        /// <summary>
        /// Always sends a POST with the contract as body, then parses the returned claims token and
        /// copies the remaining reply fields unchanged into AuthenticationResponse. A null header
        /// sends the request without authorization.
        /// </summary>
        private AuthenticationResponse RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            var authenticationResponseContract = Request<AuthenticationResponseContract, TContract>("POST:" + location, authenticationContract, authorizationHeader, extraTimeout);
            return new AuthenticationResponse(
                TokenParser.ParseClaimsToken(authenticationResponseContract.ClaimsToken),
                authenticationResponseContract.OnDemandClaims,
                authenticationResponseContract.DeviceScriptChecksums,
                authenticationResponseContract.OnBoardingCookie,
                authenticationResponseContract.DnsServers,
                authenticationResponseContract.DnsSearchDomains,
                authenticationResponseContract.FipsEnabled,
                authenticationResponseContract.BlockLocalDnsRequests,
                authenticationResponseContract.PasswordWarning,
                authenticationResponseContract.InactivityTimeoutMinutes);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // Tries the POST form first. HttpNotAllowedException from it switches this instance
            // permanently to the GET form and repeats the request that way; any other failure
            // propagates without setting the flag.
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId, password);
            }
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                // The provider id uses the "D" format, hyphenated without braces, the same as the
                // GET form.
                var response = Request<OtpInitializationResponseContract, object>(
                    "POST:" + UriInitializeOtpSeedPost,
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString("D")
                    },
                    authorizationHeader);
                return response.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId, password);
            }
        }

        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // Puts the provider id into the query string; this GET request sends no body.
            var url = UriInitializeOtpSeedGet.Replace("{0}", providerId.ToString("D"));
            var response = Request<OtpInitializationResponseContract, object>("GET:" + url, null, authorizationHeader);
            return response.ToSeed();
        }

        /// <summary>
        /// The authorization header is optional: with a null claimsToken the controller is called
        /// without one. The onboarding cookie is copied onto the contract as given, null included.
        /// </summary>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"[GetClaimsToken: credentials '{provider}']");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriAuthentication);
        }

        /// <summary>
        /// Sends only the header, no body, and keeps just the parsed claims token; the other reply
        /// fields are dropped.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("[RefreshClaimsToken]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var authenticationResponseContract = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, authorizationHeader);
            return TokenParser.ParseClaimsToken(authenticationResponseContract.ClaimsToken);
        }

        /// <summary>
        /// Passing an untrusted token adds it to the bearer payload alongside the claims token.
        /// </summary>
        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            Log.Debug($"[GetEntitlementToken: claimsToken '{claimsToken}', '{untrustedClaimsToken}']");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken, untrustedClaimsToken);
            var authorizationResponseContract = Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, authorizationHeader);
            return TokenParser.ParseAuthorizationData(authorizationResponseContract);
        }

        /// <summary>
        /// Unauthenticated: the login contract built by the provider from the device info is the
        /// only credential sent.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);

            var response = Request<OtpInitializationResponseContract, LoginContract>(
                    "POST:" + UriInitializeOnBoardingOtpSeed,
                    authenticationContract);
            return response.ToSeed();
        }

        /// <summary>
        /// Also unauthenticated. The OTP and the RADIUS state from the earlier challenge ride on
        /// the login contract, and extraTimeout is passed through to the REST fetcher.
        /// </summary>
        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };

            return RequestAuthenticationResponse(authenticationContract, null, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"[GetOtpAuthenticationClaimsToken: '{info}']");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            OtpContract otpContract;

            // A non-empty State means a RADIUS challenge is being answered, so the RADIUS contract
            // carrying State is sent; otherwise the plain OTP contract is used. Both take claim
            // suffix and provider id from the remedy properties.
            if (!string.IsNullOrEmpty(info.State))
            {
                otpContract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                otpContract = new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }

            // info.Timeout becomes the extra request timeout, and only the claims token is kept
            // from the reply.
            return RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"[GetEnterPasswordClaimsToken: '{info}']");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            // Guid.Empty as provider id is sent as null; any other id uses Guid.ToString(), whose
            // default is the "D" format.
            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };

            return RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        /// Posts the public key under the claims token header and returns the certificate text from
        /// the reply.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            Log.Debug($"[SignVpnCertificate: claimsToken '{claimsToken}', publicKey '{publicKey}']");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            var publicKeyContract = new PublicKeyContract { PublicKey = publicKey };
            var certificateContract = Request<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate, publicKeyContract, authorizationHeader);
            return certificateContract.Certificate;
        }

        /// <summary>
        /// Sends no header, so it works before any claims token exists; ControllerCoreApi calls it
        /// on a temporary fetcher created without a CA certificate.
        /// </summary>
        public string GetCaCertificate()
        {
            Log.Debug("[GetCaCertificate]");
            var certificateContract = Request<CertificateContract, object>("GET:" + UriCaCertificate, null);
            return certificateContract.Certificate;
        }

        /// <summary>
        /// Unlike GetCaCertificate, this request is authenticated with the claims token.
        /// </summary>
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("[GetNextCaCertificate]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            var certificateContract = Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, authorizationHeader);
            return certificateContract.Certificate;
        }

        /// <summary>
        /// Passes an empty header array. A null reply yields an empty list, and entries for which
        /// CreateDefaultProviderFromType returns null are dropped, so the list can be shorter than
        /// the reply. Listed providers get Guid.Empty as id.
        /// </summary>
        public List<IdentityProvider> GetProviderNames()
        {
            Log.Debug("[GetProviderNames]");
            var providerNamesContract = Request<ProviderNamesContract, object>("GET:" + UriProviderNames, null, new object[0]);
            var providerNames = new List<IdentityProvider>();
            if (providerNamesContract != null)
            {
                providerNames.AddRange(providerNamesContract.Data.Select(provider =>
                {
                    return IdentityProvider.CreateDefaultProviderFromType(provider.Name, provider.DisplayName, provider.Default, provider.Type, provider.RedirectUrl, Guid.Empty);
                }).Where(defaultProvider => defaultProvider!=null));
            }

            return providerNames;
        }

        /// <summary>
        /// The name is escaped as one path segment, e.g. "a b" becomes "a%20b". A null reply and
        /// HttpNotFoundException both return null. The provider gets Guid.Empty as id, since the
        /// lookup is by name.
        /// </summary>
        public IdentityProvider GetProviderByName(string name)
        {
            try
            {
                var providerContract = Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null, new object[0]);
                if (providerContract == null)
                {
                    return null;
                }
                return IdentityProvider.CreateDefaultProviderFromType(providerContract.Name, providerContract.DisplayName, providerContract.Default, providerContract.Type, providerContract.RedirectUrl, Guid.Empty);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same as GetProviderByName but addressed by the "D"-formatted id under the by-id path.
        /// The requested id, not Guid.Empty, is given to the created provider.
        /// </summary>
        public IdentityProvider GetProviderById(Guid id)
        {
            try
            {
                var providerContract = Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString("D"))}", null, new object[0]);
                if (providerContract == null)
                {
                    return null;
                }
                return IdentityProvider.CreateDefaultProviderFromType(
                    providerContract.Name,
                    providerContract.DisplayName,
                    providerContract.Default,
                    providerContract.Type,
                    providerContract.RedirectUrl, id);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each name is URL-encoded and the names are joined as repeated name parameters: ["a",
        /// "b"] gives "?name=a&amp;name=b". An empty sequence still yields "?name=" with an empty
        /// value. Returns the reply's Data list as is.
        /// </summary>
        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("[DownloadScripts]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            // A GET request with the following body is not allowed by .net hence the reason for using QueryString
            var response = Request<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name={string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode))}", null, authorizationHeader);
            return response.Data;
        }
    }

    /// <summary>
    /// Converts the reply of every OTP initialization request in this file, authenticated or
    /// onboarding, into a seed object.
    /// </summary>
    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// Secret, RadiusChallenge, Push and Fido2 each build their own seed from the matching
        /// reply fields. Any other Type value, null included, is taken to mean the user's seed
        /// already exists and returns NoSeed.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl);
                case "RadiusChallenge":
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout);
                case "Push":
                    Log.Info($"Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info($"FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                default:
                    Log.Info($"OTP seed is already initialized for this user.");
                    return new NoSeed();
            }
        }
    }
}
