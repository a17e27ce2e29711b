/*
 * Builds a RestFetcher for a controller URL according to its scheme. Both http and https get a
 * JSON REST connection factory for that URL with the optional connection timeout, and any other
 * scheme is rejected.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rest.Factory;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class MultiFetcherEndpoint
    {
        /// <summary>
        /// Passed unchanged to every connection factory this endpoint creates; null leaves the
        /// choice to the factory.
        /// </summary>
        private readonly int? _connectionTimeout;

        public MultiFetcherEndpoint(int? connectionTimeout = null)
        {
            _connectionTimeout = connectionTimeout;
        }

        public RestFetcher GetFetcher(ControllerUrl controllerUrl, string p12,
            HttpAcceptHeader acceptHeader = null)
        {
            var scheme = controllerUrl.Url.Scheme;
            switch (scheme)
            {
                case "https":
                case "http":
                {
                    return new RestFetcher(
                        new JsonRestConnectionFactory(
                            controllerUrl.Url,
                            _connectionTimeout
                        ), p12, controllerUrl.Spa, acceptHeader);
                }
                // For example, a scheme of "ws" throws FormatException naming that scheme.
                default:
                    throw new FormatException(string.Format("Illegal scheme: '{0}'", controllerUrl.Url.Scheme));
            }
        }
    }
}
