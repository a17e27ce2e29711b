/*
 * Keeps certificates in current-user Windows certificate stores, addressed by their friendly name
 * as alias. Alias-based methods use the store named at construction, while authentication
 * certificates live in the personal My store. Lookups skip expired certificates and take the first
 * match, and storing replaces an older certificate with the same alias. Most failures are logged
 * rather than thrown. SignDataSHA512RSA signs with SHA-512 through whichever CryptoAPI provider
 * path can reach the certificate's private key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Cryptography
{
    public class CertificateManager : ICertificateManager, IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        /// <summary>
        /// Extended key usage OID for TLS client authentication.
        /// </summary>
        private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

        /// <summary>
        /// Resolved once and passed to every SignData call below.
        /// </summary>
        private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");

        /// <summary>
        /// Providers whose own key object can sign with SHA-512 directly; keys from other providers
        /// are copied or reopened first.
        /// </summary>
        private static readonly HashSet<string> CryptographicProvidersWithSHA512Support = new HashSet<string>
        {
            "Microsoft Enhanced RSA and AES Cryptographic Provider",
            "Microsoft Base Smart Card Crypto Provider"
        };

        /// <summary>
        /// Store used by the alias-based methods; the authentication methods use My instead.
        /// </summary>
        private readonly string _certificateStoreName;

        public CertificateManager(string certificateStoreName)
        {
            _certificateStoreName = certificateStoreName;
        }

        public byte[] GetCertificate(string alias)
        {
            return FetchCertificate(alias)?.RawData;
        }

        /// <summary>
        /// An export failure deletes the certificate and returns null, so a later call finds
        /// nothing under that alias unless another unexpired certificate shares it.
        /// </summary>
        public byte[] GetP12(string alias, string encryptPassword)
        {
            var certificate = FetchCertificate(alias);
            try
            {
                return certificate?.Export(X509ContentType.Pfx, encryptPassword);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to export '{alias}' p12 certificate from the store. Deleting it. Reason: {e.Message}");
                DeleteCert(alias);
                return null;
            }
        }

        public List<X509Certificate2> FindAuthenticationCertificates()
        {
            // Keeps only certificates that have a private key, a UPN name and the
            // client-authentication usage.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var certificates = store.Certificates.Cast<X509Certificate2>()
                .Where(cert => HasPrivateKey(cert) && HasSubjectAlternativeName(cert) &&
                               HasClientAuthenticationPurpose(cert))
                .ToList();
            store.Close();
            return certificates;
        }

        private static bool HasPrivateKey(X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey;
        }

        private static bool HasSubjectAlternativeName(X509Certificate2 certificate)
        {
            // The UPN comes from the subject alternative name; an empty result means the
            // certificate has none.
            return !string.IsNullOrEmpty(certificate.GetNameInfo(X509NameType.UpnName, false));
        }

        private static bool HasClientAuthenticationPurpose(X509Certificate2 certificate)
        {
            // Extensions other than enhanced key usage give an empty list, and an extension that
            // throws while being read is skipped instead of ending the search.
            foreach (var extension in certificate.Extensions)
            {
                try
                {
                    var usages = (extension as X509EnhancedKeyUsageExtension)?.EnhancedKeyUsages ??
                                 new OidCollection();
                    if (usages.Cast<Oid>().Any(usage => usage.Value == ClientAuthenticationOid))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        public void StoreCertificate(string alias, byte[] certificate)
        {
            StoreCertificate(alias, new X509Certificate2(certificate));
        }

        public void StoreP12(string alias, byte[] p12, string decryptPassword)
        {
            // Exportable lets GetP12 export the key again later, and PersistKeySet keeps the
            // imported private key after this object is gone.
            StoreCertificate(alias,
                new X509Certificate2(p12, decryptPassword,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        }

        public string StoreAuthenticationP12(byte[] p12, string decryptPassword)
        {
            // The key is not marked exportable. The certificate goes into My under its own
            // friendly name, and the return value is its simple name, such as the subject's common
            // name.
            var certificate = new X509Certificate2(p12, decryptPassword, X509KeyStorageFlags.PersistKeySet);
            StoreCertificate(StoreName.My.ToString(), certificate.FriendlyName, certificate);
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        public void RemoveCertificate(string alias)
        {
            DeleteCert(alias);
        }

        public void Wipe()
        {
        }

        public void StoreCertificate(string alias, X509Certificate2 certificate)
        {
            StoreCertificate(_certificateStoreName, alias, certificate);
        }

        /// <summary>
        /// Replaces by alias: an unexpired certificate with the same alias and the same hash code
        /// is left in place; otherwise the old one is removed before the new one is added.
        /// Cryptographic errors are logged, not thrown, and the store is closed in every case,
        /// including the early return.
        /// </summary>
        private static void StoreCertificate(string storeName, string alias, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                var existing = FindCert(store.Certificates, alias, DateTime.UtcNow);
                if (existing != null)
                {
                    if (existing.GetHashCode() == certificate.GetHashCode())
                    {
                        return;
                    }

                    store.Remove(existing);
                }

                // The alias is written into FriendlyName, which is the only field FindCert matches
                // on.
                certificate.FriendlyName = alias;
                store.Add(certificate);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to store '{alias}' p12 certificate in the store. Reason: {e.Message}");
            }
            finally
            {
                store.Close();
            }
        }

        private X509Certificate2 FetchCertificate(string alias)
        {
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificate = FindCert(store.Certificates, alias, DateTime.UtcNow);
            store.Close();
            return certificate;
        }

        private static X509Certificate2 FindCert(X509Certificate2Collection certificateCollection, string alias,
            DateTime validTime)
        {
            // Example: certificates A (expired, alias "x") and B (valid, alias "x") give B; the
            // alias comparison is ordinal and case-sensitive.
            return certificateCollection.Cast<X509Certificate2>()
                .Where(certificate => certificate.NotAfter > validTime)
                .FirstOrDefault(certificate => certificate.FriendlyName == alias);
        }

        private void DeleteCert(string alias)
        {
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            // A missing certificate does nothing; a failed removal is logged, and the store still
            // closes.
            store.Open(OpenFlags.MaxAllowed);
            var certificate = FindCert(store.Certificates, alias, DateTime.UtcNow);
            if (certificate != null)
            {
                try
                {
                    store.Remove(certificate);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to delete certificate '{alias}' from the store. Reason: {e.Message}");
                }
            }

            store.Close();
        }

        /// <summary>
        /// DER encoding of the public certificate only.
        /// </summary>
        public static byte[] ExtractDer(X509Certificate2 certificate)
        {
            return certificate.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// Signs with SHA-512 through one of three paths chosen by the key's provider, and sets
        /// requiresPin when the key container is inaccessible or protected. Returns null when the
        /// key is not a CryptoAPI RSA key, or when it must be copied but cannot be exported.
        /// </summary>
        public static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            using (var rsa = certificate.GetRSAPrivateKey() as RSACryptoServiceProvider)
            {
                if (rsa == null)
                {
                    requiresPin = false;
                    return null;
                }

                var keyInfo = rsa.CspKeyContainerInfo;
                requiresPin = !keyInfo.Accessible || keyInfo.Protected;

                // Listed providers sign directly with the key as loaded.
                if (CryptographicProvidersWithSHA512Support.Contains(keyInfo.ProviderName))
                {
                    return rsa.SignData(data, SHA512OID);
                }

                // A key with no container name is copied, private parameters included, into a
                // fresh provider; a non-exportable key fails here and yields null.
                if (string.IsNullOrEmpty(keyInfo.KeyContainerName))
                {
                    using (var ephemeral = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            var parameters = rsa.ExportParameters(true);
                            ephemeral.ImportParameters(parameters);
                            return ephemeral.SignData(data, SHA512OID);
                        }
                        catch (CryptographicException e)
                        {
                            Log.Error("Failed sign data with given certificate. Reason: " + e.Message);
                            requiresPin = false;
                            return null;
                        }
                    }
                }

                // Otherwise the same container is reopened by name and key number through the
                // default provider type; PersistKeyInCsp stops disposal from deleting the stored
                // key.
                var cspParameters = new CspParameters
                {
                    KeyContainerName = keyInfo.KeyContainerName,
                    KeyNumber = (int) keyInfo.KeyNumber
                };
                var enhanced = new RSACryptoServiceProvider(cspParameters) {PersistKeyInCsp = true};
                using (enhanced)
                {
                    return enhanced.SignData(data, SHA512OID);
                }
            }
        }

        /// <summary>
        /// Loads a password-protected certificate file as exportable; any failure, including a
        /// missing file or a wrong password, is logged and returns null.
        /// </summary>
        public static X509Certificate2 ReadCert(string path, string password)
        {
            try
            {
                return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Invalid certificate file '{path}' and message '{e.Message}'");
            }
            catch (FileNotFoundException)
            {
                Log.Error($"Couldn't find certificate file '{path}'");
            }
            catch (Exception e)
            {
                Log.Error($"Couldn't parse certificate file '{path}' unknown error '{e.Message}'");
            }

            return null;
        }
    }
}
