/*
 * IOException subtype for certificate failures; the hostname-mismatch exception derives from it.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }
    }
}
