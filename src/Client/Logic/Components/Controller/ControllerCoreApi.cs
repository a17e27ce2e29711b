/*
 * Wraps a replaceable controller fetcher, built by a factory for a given API version, and forwards
 * controller operations to it. Initialize or ReinitializeFetcher must run before the forwarding
 * methods, which throw InvalidOperationException otherwise. CleanUp disposes the fetcher and
 * returns the object to that uninitialized state. When the controller reports a version
 * incompatibility, provider-name retrieval rebuilds the shared fetcher at the controller's maximum
 * version and retries. CA certificate retrieval instead uses a short-lived fetcher of its own and
 * leaves the shared one untouched. The connection timeout given at construction is applied to
 * every fetcher this class creates.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Creates every fetcher this class uses, both the shared one and the temporary ones for CA
        /// certificate download.
        /// </summary>
        private readonly ControllerFetcherFactory _factory;
        /// <summary>
        /// The current fetcher, owned by this object; null means uninitialized. It is disposed
        /// whenever it is replaced or cleaned up.
        /// </summary>
        private IControllerFetcher _implementation;
        private readonly int _connectionTimeout;

        /// <summary>
        /// Version used by Initialize and by the first CA certificate attempt; other versions come
        /// only from ControllerApiVersionIncompatibleException.MaxVersion.
        /// </summary>
        public int ApiVersionInUse => 4;

        public bool IsInitialized => _implementation != null;

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        /// <summary>
        /// Disposes the previous fetcher before assigning the new one, so switching URL, version or
        /// CA certificate does not leave the old instance undisposed.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            _implementation?.Dispose();
            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        }

        /// <summary>
        /// Calling it again finds null and does nothing; afterwards IsInitialized is false and
        /// forwarding methods throw until Initialize runs again.
        /// </summary>
        public void CleanUp()
        {
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        /// <summary>
        /// Guard run by every forwarding method, so an uninitialized call fails with a clear
        /// message instead of a NullReferenceException.
        /// </summary>
        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, caCert, _connectionTimeout);
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.GetNextCaCertificate(claimsToken);
        }


        /// <summary>
        /// Needs no Initialize call, because the request runs on its own fetcher. Only one fallback
        /// is made: if the version reported by the first failure is also rejected, the second
        /// exception reaches the caller.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            try
            {
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException ex)
            {
                return GetCaCertificate(controllerUrl, ex.MaxVersion);
            }
        }

        /// <summary>
        /// The fetcher is created without a CA certificate, since this call is what downloads it,
        /// and the using block disposes it whether the request returns or throws.
        /// </summary>
        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            using (var fetcher = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                return fetcher.GetCaCertificate();
            }
        }

        /// <summary>
        /// Unlike GetCaCertificate, the retry replaces the shared fetcher, so the lower version
        /// stays in use for all later calls until reinitialized. The recursive call passes through
        /// the same catch, so each further incompatibility reinitializes with the newly reported
        /// version.
        /// </summary>
        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl, string caCert)
        {
            Log.Info("Retrieving provider names from controller.");
            try
            {
                return GetProviderNames();
            }
            catch (ControllerApiVersionIncompatibleException ex)
            {
                ReinitializeFetcher(controllerUrl, ex.MaxVersion, caCert);
                return RetrieveProviderNames(controllerUrl, caCert);
            }
        }

        private List<IdentityProvider> GetProviderNames()
        {
            CheckInitialized();
            return _implementation.GetProviderNames();
        }

        public IdentityProvider GetIdentityProviderByName(string name)
        {
            CheckInitialized();
            return _implementation.GetProviderByName(name);
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            CheckInitialized();
            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();
            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();
            return _implementation.DownloadScripts(claimsToken, scriptsToDownload);
        }

        /// <summary>
        /// This and the other public methods below only check initialization and delegate. Errors
        /// from the fetcher, including ControllerApiVersionIncompatibleException, are not caught
        /// here.
        /// </summary>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            CheckInitialized();
            return _implementation.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();
            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();
            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();
            return _implementation.OnBoardWithOtp(provider, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();
            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();
            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            CheckInitialized();
            return _implementation.Authorize(claimsToken, untrustedClaimsToken);
        }
    }
}
