/*
 * Splits certificate storage into reading, storing and removing, each addressed by a string alias,
 * and combines them with Wipe in ICertificateManager. Certificates go in as raw bytes or
 * X509Certificate2, and PKCS#12 data goes in with a decrypt password and comes out with an encrypt
 * password.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    public interface IReadCertificate
    {
        byte[] GetCertificate(string alias);
        byte[] GetP12(string alias, string encryptPassword);
        List<X509Certificate2> FindAuthenticationCertificates();
    }

    public interface IStoreCertificate
    {
        void StoreCertificate(string alias, byte[] certificate);
        void StoreCertificate(string alias, X509Certificate2 certificate);
        void StoreP12(string alias, byte[] p12, string decryptPassword);
        /// <summary>
        /// Unlike the other store methods, this takes no alias and returns a string instead.
        /// </summary>
        string StoreAuthenticationP12(byte[] p12, string decryptPassword);
    }

    public interface IRemoveCertificate
    {
        void RemoveCertificate(string alias);
    }

    /// <summary>
    /// Callers that need only one capability can depend on the narrower interface alone.
    /// </summary>
    public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        void Wipe();
    }
}
