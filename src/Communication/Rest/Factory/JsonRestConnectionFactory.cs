using System;
using System.IO;
using System.Net;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Http;
using Shared.Openssl;
using Shared.Utility.Url;

namespace Shared.Communication.Rest.Factory
{
    /// <summary>
    /// Resolves the addresses of one REST endpoint and opens a JSON REST connection to the current
    /// one: TLS through OpenSslSocket for https, a plain TCP socket for http.
    /// </summary>
    public class JsonRestConnectionFactory
    {
        private readonly Uri _url;
        private readonly int? _connectionTimeout;
        private IPAddress[] _ips = new IPAddress[0];
        private int _index;

        public JsonRestConnectionFactory(Uri url, int? connectionTimeout)
        {
            _url = url;
            _connectionTimeout = connectionTimeout;
        }

        /// <summary>
        /// Starts over at the first address; a failed lookup leaves no addresses.
        /// </summary>
        public void ResolveIps()
        {
            UrlLookup.Lookup(_url, out var ips);
            _ips = ips ?? new IPAddress[0];
            _index = 0;
        }

        public bool HasMoreIps()
        {
            return _index < _ips.Length;
        }

        public void NextIp()
        {
            _index++;
        }

        /// <summary>
        /// Connects to the current address. For https the certificate given is the CA the server
        /// must chain to; spa, when set, makes the link knock first. Connection failures throw
        /// IOException.
        /// </summary>
        public RestBase CreateRest(string p12, SpaConfig spa)
        {
            var debugName = "REST " + _url.Host;
            ICommunication link = _url.Scheme == "https"
                ? new OpenSslSocket(_url, p12, spa, _connectionTimeout, debugName)
                : (ICommunication) new SocketCommunication(_url, _connectionTimeout, debugName);
            try
            {
                link.Connect(_ips[_index].ToString());
            }
            catch (Exception e)
            {
                link.Dispose();
                if (e is IOException)
                {
                    throw;
                }

                throw new IOException($"Could not connect to '{_ips[_index]}': {e.Message}", e);
            }

            // Authority is the host with the port when the port is not the scheme's default.
            return new RestBase(new HttpConnection(link, new HttpHostname(_url.Authority)));
        }
    }
}
