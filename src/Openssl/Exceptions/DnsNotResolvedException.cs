/*
 * IOException thrown when a host name cannot be resolved to an address.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
