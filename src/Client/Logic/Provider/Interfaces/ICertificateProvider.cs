/*
 * Declares the contract for a provider that holds a CA certificate and a VPN certificate as
 * strings, fetches them through the fetchers, claims token and secure storage passed to each call,
 * and signals changes through two events. CertificationForceUpdate lets callers mark which
 * certificate, if any, should be forced to refresh. The provider also builds SPA configuration
 * from an entitlement token and stores or removes the client certificate for a controller URL.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Values are implicit: NoUpdate is 0, so it is also the default of a new field of this type,
    /// then NextCaCert 1 and VpnCert 2.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        NextCaCert,
        VpnCert
    }

    /// <summary>
    /// Carries no arguments, so handlers must read ICertificateProvider.VpnCertificate to get the
    /// new value.
    /// </summary>
    public delegate void VpnCertificateInfoUpdated();

    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        string CaCertificate { get; set; }

        string VpnCertificate { get; }
        CertificationForceUpdate CertificationForceUpdate { get; set; }

        SpaConfig GetSpa(EntitlementToken entitlementToken);

        void CleanUp();

        void CleanLoginTokens();

        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);
       
        /// <summary>
        /// Unlike RetrieveCaCertificate, which returns the certificate string, this reports only a
        /// bool; the certificate itself is read back through VpnCertificate.
        /// </summary>
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);
        void StoreClientCertificate(ControllerUrl controllerUrl);
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
