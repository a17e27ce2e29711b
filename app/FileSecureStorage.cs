/*
 * Keeps credentials, on-boarding cookies, per-host CA and next-CA certificates, client
 * certificates and the SPA config as prefixed string entries in one JsonFileStore, so each Store,
 * Remove or Migrate call rewrites secure.json at once. Authentication certificates live outside
 * that store: each fetch lists the .p12 and .pfx files of the data folder, loads them without a
 * password, and names them by subject simple name with the thumbprint as Id. Signing and DER
 * export look a certificate up again by that thumbprint, so callers must pass back the Id that
 * FetchAuthenticationCertificates handed out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Launcher
{
    /// <summary>
    /// Secure storage kept in secure.json of the data folder. Authentication certificates are the
    /// PKCS#12 files (*.p12, *.pfx, no password) in that folder; they sign with their own key.
    /// </summary>
    public class FileSecureStorage : ISecureStorage, ISignableSecureCertificate
    {
        /// <summary>
        /// The prefixes keep the kinds of entries apart in the single file; for example the CA of
        /// host "a" is kept under "ca:a" and its successor under "nextca:a".
        /// </summary>
        private const string CookiePrefix = "cookie:";
        private const string CaPrefix = "ca:";
        private const string NextCaPrefix = "nextca:";
        private const string ClientCertificatePrefix = "client:";

        private readonly string _dataFolder;
        private readonly JsonFileStore _store;

        public FileSecureStorage(string dataFolder)
        {
            _dataFolder = dataFolder;
            _store = new JsonFileStore(Path.Combine(dataFolder, "secure.json"));
        }

        /// <summary>
        /// Returns true unconditionally, without checking the folder or the file.
        /// </summary>
        public bool Available()
        {
            return true;
        }

        public void StoreCredentials(Credentials credentials)
        {
            _store.Set("username", credentials.Username);
            _store.Set("password", credentials.Password);
        }

        public Credentials FetchCredentials()
        {
            var username = _store.Get("username");
            // A missing username means no credentials, so null is returned even when a password
            // entry exists.
            return username == null ? null : new Credentials(username, _store.Get("password"));
        }

        public void RemoveCredentials()
        {
            // Setting null removes the key, so both entries leave secure.json instead of staying
            // empty.
            _store.Set("username", null);
            _store.Set("password", null);
        }

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            // Only name and thumbprint are read here, so the files load without the exportable-key
            // flag; the key is loaded later by FindCertificate. Each call reads the folder again,
            // so newly copied files show up without a restart.
            return CertificateFiles()
                .Select(file => LoadCertificate(file, false))
                .Select(certificate => new SecureCertificate(this)
                {
                    Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                    Id = certificate.Thumbprint
                })
                .ToList();
        }

        public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin)
        {
            // The keys come from files without a password, so no PIN is asked for.
            requiresPin = false;
            // FindCertificate reloads the matching file with its key; the signature is RSA PKCS#1
            // v1.5 over a SHA-512 hash, and the key object is disposed after signing.
            using (var rsa = FindCertificate(certificate.Id).GetRSAPrivateKey())
            {
                return rsa.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            }
        }

        public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
        {
            // RawData is the DER encoding of the certificate alone, without its private key.
            return FindCertificate(certificate.Id).RawData;
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            // Cookie keys are the prefix plus the caller's key, which MigrateNextCaCertificate
            // relies on when it renames them.
            _store.Set(CookiePrefix + key, value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            return _store.Get(CookiePrefix + key);
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            _store.Set(CaPrefix + hostname, base64EncodedCaCertificate);
        }

        public string FetchCaCertificate(string hostname)
        {
            return _store.Get(CaPrefix + hostname);
        }

        public void RemoveCaCertificate(string hostname)
        {
            _store.Set(CaPrefix + hostname, null);
        }

        /// <summary>
        /// A certificate is trusted when it is stored as the CA certificate of some host.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            // Trust needs an exact string match with a stored host CA. Pending entries start with
            // "nextca:", not "ca:", so a next CA is not trusted until migrated.
            return _store.Keys().Any(key => key.StartsWith(CaPrefix) && _store.Get(key) == base64EncodedCertificate);
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            _store.Set(NextCaPrefix + hostname, base64EncodedCaCertificate);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            return _store.Get(NextCaPrefix + hostname);
        }

        /// <summary>
        /// The next CA becomes the CA of the host, and the on-boarding cookies move from the old
        /// CA's prefix to the new one's.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            // The next CA is copied before its entry is removed; reversing these two steps would
            // store null and delete the host's CA.
            StoreCaCertificate(hostname, FetchNextCaCertificate(hostname));
            _store.Set(NextCaPrefix + hostname, null);
            // Keys returns a copy, so setting and removing entries inside the loop does not
            // disturb the enumeration.
            foreach (var key in _store.Keys().Where(key => key.StartsWith(CookiePrefix + previousOnBoardingPrefix)).ToList())
            {
                // Example: previous prefix "old/", next prefix "new/", key "cookie:old/session"
                // becomes "cookie:new/session".
                var newKey = CookiePrefix + nextOnBoardingPrefix + key.Substring((CookiePrefix + previousOnBoardingPrefix).Length);
                _store.Set(newKey, _store.Get(key));
                // Each moved cookie writes the file twice, once for the new key and once for
                // removing the old one.
                _store.Set(key, null);
            }
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            _store.Set(ClientCertificatePrefix + distinguishedName, base64EncodedPkcs12);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            return _store.Get(ClientCertificatePrefix + distinguishedName);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            _store.Set(ClientCertificatePrefix + distinguishedName, null);
        }

        public string GetSpaConfig()
        {
            return _store.Get("spa");
        }

        public void StoreSpaConfig(string urlConfigString)
        {
            _store.Set("spa", urlConfigString);
        }

        public void ClearSpaConfig()
        {
            _store.Set("spa", null);
        }

        public void Wipe()
        {
            // Only secure.json is deleted; the certificate files in the data folder stay, so
            // FetchAuthenticationCertificates still lists them after a wipe.
            _store.Clear();
        }

        private IEnumerable<string> CertificateFiles()
        {
            // Only the top level of the data folder is searched, .p12 files first and then .pfx;
            // the THUMBPRINT.p12 files written by FileConfiguratorManager are found here.
            return Directory.EnumerateFiles(_dataFolder, "*.p12").Concat(Directory.EnumerateFiles(_dataFolder, "*.pfx"));
        }

        private static X509Certificate2 LoadCertificate(string file, bool withKey)
        {
            // The password is null, so only unprotected PKCS#12 files load; withKey asks for an
            // exportable key for signing.
            return X509CertificateLoader.LoadPkcs12FromFile(file, null,
                withKey ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet);
        }

        private X509Certificate2 FindCertificate(string thumbprint)
        {
            // Files are loaded with their keys one by one until the first thumbprint match; First
            // throws InvalidOperationException when no file matches.
            return CertificateFiles().Select(file => LoadCertificate(file, true)).First(certificate => certificate.Thumbprint == thumbprint);
        }
    }
}
