/*
 * Resolves a host name with a timeout given in seconds.
 */
using System.IO;
using System.Net;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        public static void Resolve(string host, int timeout, out IPHostEntry entry)
        {
            var task = Dns.GetHostEntryAsync(host);

            // Example: timeout 10 waits up to 10000 ms; a failed lookup comes out of Wait as
            // AggregateException rather than IOException.
            if (!task.Wait(timeout * 1000))
            {
                throw new IOException($"Timeout when looking up '{host}'.");
            }

            entry = task.Result;
        }
    }
}
