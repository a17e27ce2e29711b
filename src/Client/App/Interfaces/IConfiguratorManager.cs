/*
 * Manages service configuration: the provider, controller URL and authentication certificate name.
 * It also stores, reads and removes credentials, per-host CA certificates and authentication
 * certificates.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();

        string ServiceProvider { get; set; }
        string ServiceControllerUrl { get; set; }
        string ServiceAuthenticationCertificateName { get; set; }

        void RemoveControllerUrl();
        void RemoveProvider();
        void RemoveCredentials();
        void RemoveCaCert(string hostname);
        void RemoveAuthenticationCertificateName();

        void StoreCredentials(Credentials credentials);
        void StoreCaCert(string hostname, string base64Certificate);
        string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

        Credentials GetCredentials();
        string GetCaCert(string hostname);
        SecureCertificate GetAuthenticationCert(string name);
    }
}
