/*
 * Resolves a URL's host to an IP address and returns the URL rewritten to use it. A literal IP is
 * kept as is; a name is resolved with a 10-second limit and its first address is used. Any failure
 * is logged and yields null, with ips left null.
 */
using System;
using System.Net;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            ips = null;
            try
            {
                var urlHost = url.Host;
                Log.Info($"Resolving hostname '{urlHost}'");
                if (IPAddress.TryParse(urlHost, out var ipAddress))
                {
                    ips = new [] {ipAddress};
                }
                else
                {
                    DNSLookup.Resolve(urlHost, 10, out var entry);
                    // Only the first address goes into the URL, but all of them are returned
                    // through ips; an empty list throws and ends in the general catch.
                    urlHost = entry.AddressList[0].ToString();
                    ips = entry.AddressList;
                }

                // Scheme, port, path and query are kept from the original URL; only the host
                // changes.
                var uriBuilder = new UriBuilder(url) {Host = urlHost};
                return uriBuilder.Uri;
            }
            catch (AggregateException ex)
            {
                // Failures inside the DNS task arrive wrapped, so the inner message is the one
                // logged.
                Log.Warn($"Lookup of '{url?.Host}' failed: {ex.InnerException?.Message}");
            }
            catch (Exception ex)
            {
                Log.Warn($"Lookup of '{url?.Host}' failed: {ex.Message}");
            }
            return null;
        }

        public static Uri Lookup(Uri url)
        {
            // For callers that only need the rewritten URL.
            return Lookup(url, out _);
        }
    }
}
