/*
 * Carries the error code that shim_connect reports when it returns no handle.
 */
namespace Shared.Openssl
{
    public struct OpenSslError
    {
        public SslErrorCode error_code { get; set; }
    }
}
