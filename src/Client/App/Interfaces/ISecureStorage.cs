/*
 * Contract for protected storage of credentials, on-boarding cookies, per-host current and next CA
 * certificates, client certificates and SPA configuration. It also offers certificate verification
 * and a full wipe.
 */
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        bool Available();

        void StoreCredentials(Credentials credentials);
        Credentials FetchCredentials();
        void RemoveCredentials();

        List<SecureCertificate> FetchAuthenticationCertificates();

        void StoreOnBoardingCookie(string key, string value);
        string FetchOnBoardingCookie(string key);        
        
        /// <summary>
        /// CA certificates are keyed by hostname and passed as base64 strings.
        /// </summary>
        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchCaCertificate(string hostname);
        void RemoveCaCertificate(string hostname);
        bool VerifyCertificate(string base64EncodedCertificate);

        /// <param name="base64EncodedCaCertificate">Optional PEM encoded Controller CA certificate, base64 encoded</param>
        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix,
            string nextOnBoardingPrefix);

        /// <summary>
        /// Client certificates are keyed by distinguished name and stored as base64-encoded PKCS#12
        /// data.
        /// </summary>
        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
        string FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);

        string GetSpaConfig();
        void StoreSpaConfig(string urlConfigString);
        void ClearSpaConfig();

        void Wipe();
    }
}
