/*
 * Holds the CA and VPN certificates for the current controller session and raises an update event
 * whenever either one is assigned. The CA certificate comes from secure storage when present.
 * Otherwise it is fetched from the controller, which also sets CertificationForceUpdate so that
 * the next RetrieveVpnCertificate ignores any stored VPN certificate and has the controller sign a
 * freshly generated key pair. The store and remove calls then file the VPN certificate under a
 * name derived from the controller URL and the distinguished name in the current claims token.
 */
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Debug;
using Shared.Client.Types.RsaKey;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        private string _caCertificate;

        public string CaCertificate
        {
            get { return _caCertificate; }
            // Every assignment fires OnCaCertificateUpdated, including null from CleanUp and a
            // value equal to the current one.
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string VpnCertificate
        {
            get { return _vpnCertificate; }
            // Only this class assigns the VPN certificate, and each assignment fires
            // OnVpnCertificateUpdated.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        private string _vpnCertificate;

        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        /// <summary>
        /// Defaults to an OpenSslProvider for key generation and certificate assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new OpenSslProvider())
        {
        }

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <summary>
        /// Returns null when storage already held a non-empty CA certificate for the controller
        /// host, and returns the fetched certificate otherwise, so a non-null result tells the
        /// caller the certificate came from the controller. It reads from the storage passed in,
        /// not the one given to the constructor.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            var caCert = storage.FetchCaCertificate(controllerUrl.Url.Host);
            if (!string.IsNullOrEmpty(caCert))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = caCert;
                return null;
            }

            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);

            // Force the VPN certificate to be updated the first time the CA certificate is updated.
            // Otherwise client cannot authenticate with controller without creating the VPN certificate.
            // This is needed since we store certificates based on the CN which is only available in the VPN
            // certificate.
            CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return CaCertificate;
        }

        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token)
        {
            try
            {
                Log.Info("Checking next CA certificate.");
                // Stores the next CA certificate under the controller host. A not-found response
                // means none exists and is only logged, while other exceptions reach the caller.
                var cert = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, cert);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        /// <summary>
        /// Clears only the VPN certificate; CleanUp also clears the CA certificate.
        /// </summary>
        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }

        public void CleanUp()
        {
            CaCertificate = null;
            VpnCertificate = null;
        }

        /// <summary>
        /// Without an SPA key the config is returned as constructed, with neither name nor key set.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            SpaConfig spaConfig = new SpaConfig();

            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token,
                                           ISecureStorage storage, string storageName)
        {
            string dn = token.Info.DistinguishedName;

            // The stored certificate is assigned first, which fires the update event, even when
            // the force flag means it is about to be replaced.
            VpnCertificate = storage.FetchClientCertificate(storageName);
            if (VpnCertificate != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info($"VPN certificate found in secure storage for '{dn}'.");
                return true;
            }

            Log.Info($"No VPN certificate found in secure storage for '{dn}'. " +
                     $"Generating a key-pair for a new one.");

            RsaKeyPair keyPair = _sslProvider.GenerateKeyPair();

            Log.Info("A new key-pair for VPN certificate is generated. " +
                     "Requesting for controller to create a certificate out of it.");

            string vpnCert;
            // On a signing failure the method returns false, and VpnCertificate keeps whatever
            // storage returned, possibly null.
            if (!SignVpnCertificate(keyPair.PublicKey, out vpnCert, fetcher, token))
            {
                Log.Error($"VPN certificate signing for '{dn}' has failed.");
                return false;
            }

            Log.Info($"New VPN certificate for '{dn}' is retrieved from controller.");
            Log.Debug(vpnCert);
            // Cleared only after a successful signing, so a failed attempt keeps forcing
            // regeneration on the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

            Log.Info($"VPN certificate retrieved for {dn}.");
            // Combines the locally generated key pair with the certificate text signed by the
            // controller.
            VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCert);
            return true;
        }

        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate,
                                               IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);

            if (vpnCertificate == null)
                return false;

            return true;
        }

        public void StoreClientCertificate(ControllerUrl controllerUrl)
        {
            string dn = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // Nothing is stored when the claims token has no distinguished name, or when a
            // certificate already exists under that name for the controller.
            if (string.IsNullOrEmpty(dn) ||
                ControllerCertificate.ClientCertificateExists(controllerUrl, _secureStorage, dn)) return;

            string storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, dn);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        }

        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            // Without a claims token there is no distinguished name to build the storage name
            // from, so nothing is removed.
            if (_tokenProvider.ClaimsToken == null) return;

            string storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl,
                _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
