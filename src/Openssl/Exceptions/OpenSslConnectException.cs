/*
 * IOException for failed connects and for lost or unconnected TLS sockets.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class OpenSslConnectException : IOException
    {
        public OpenSslConnectException(string message) : base(message)
        {
        }
    }
}
