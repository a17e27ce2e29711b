using System.IO;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Launcher
{
    /// <summary>
    /// The configurator's settings in service mode: controller URL, provider and authentication
    /// certificate name in configurator.json of the data folder. Credentials and trusted CA
    /// certificates go to the secure storage, where the sign-in reads them; an authentication
    /// certificate is copied into the data folder as a PKCS#12 file without password.
    /// </summary>
    public class FileConfiguratorManager : IConfiguratorManager
    {
        private readonly string _dataFolder;
        private readonly ISecureStorage _secureStorage;
        private JsonFileStore _store;

        public FileConfiguratorManager(string dataFolder, ISecureStorage secureStorage)
        {
            _dataFolder = dataFolder;
            _secureStorage = secureStorage;
            ReloadConfiguration();
        }

        /// <summary>
        /// Reads configurator.json again, so changes made to the file by hand take effect.
        /// </summary>
        public void ReloadConfiguration()
        {
            _store = new JsonFileStore(Path.Combine(_dataFolder, "configurator.json"));
        }

        public string ServiceProvider
        {
            get => _store.Get("provider");
            set => _store.Set("provider", value);
        }

        public string ServiceControllerUrl
        {
            get => _store.Get("controllerUrl");
            set => _store.Set("controllerUrl", value);
        }

        public string ServiceAuthenticationCertificateName
        {
            get => _store.Get("authenticationCertificateName");
            set => _store.Set("authenticationCertificateName", value);
        }

        public void RemoveControllerUrl()
        {
            ServiceControllerUrl = null;
        }

        public void RemoveProvider()
        {
            ServiceProvider = null;
        }

        public void RemoveCredentials()
        {
            _secureStorage.RemoveCredentials();
        }

        public void RemoveCaCert(string hostname)
        {
            _secureStorage.RemoveCaCertificate(hostname);
        }

        public void RemoveAuthenticationCertificateName()
        {
            ServiceAuthenticationCertificateName = null;
        }

        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreCredentials(credentials);
        }

        public void StoreCaCert(string hostname, string base64Certificate)
        {
            _secureStorage.StoreCaCertificate(hostname, base64Certificate);
        }

        /// <summary>
        /// Opens the PKCS#12 file with its password and keeps it, without password, as
        /// THUMBPRINT.p12 in the data folder; returns the certificate's name.
        /// </summary>
        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath,
                       authenticationCertificatePassword, X509KeyStorageFlags.Exportable))
            {
                File.WriteAllBytes(Path.Combine(_dataFolder, certificate.Thumbprint + ".p12"), certificate.Export(X509ContentType.Pkcs12));
                return certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
        }

        public Credentials GetCredentials()
        {
            return _secureStorage.FetchCredentials();
        }

        public string GetCaCert(string hostname)
        {
            return _secureStorage.FetchCaCertificate(hostname);
        }

        public SecureCertificate GetAuthenticationCert(string name)
        {
            return _secureStorage.FetchAuthenticationCertificates().Find(certificate => certificate.Name == name);
        }
    }
}
