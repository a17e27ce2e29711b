/*
 * Certificate error raised when the server's certificate does not match the host name.
 */
namespace Shared.Openssl.Exceptions
{
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base("Hostname doesn't match the server's certificate.")
        {
        }
    }
}
