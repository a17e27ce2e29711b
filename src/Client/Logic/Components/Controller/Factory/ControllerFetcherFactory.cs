using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    /// <summary>
    /// Builds the controller client for one API version.
    /// </summary>
    public class ControllerFetcherFactory
    {
        /// <summary>
        /// Media type that names the API version; the controller answers 406 to a version it does
        /// not serve.
        /// </summary>
        public static string CreateAcceptHeaderValue(int apiVersion)
        {
            return $"application/json; version={apiVersion}";
        }

        /// <summary>
        /// With a CA certificate the connection is opened at once, so a controller whose
        /// certificate does not match the CA fails here with CertificateInvalidException. Without
        /// one (fetching the CA itself) it connects on the first request, unverified.
        /// </summary>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string caCertificate, int connectionTimeout)
        {
            var acceptHeader = new HttpAcceptHeader { Accept = CreateAcceptHeaderValue(apiVersion) };
            var restFetcher = new MultiFetcherEndpoint(connectionTimeout).GetFetcher(controllerUrl, caCertificate, acceptHeader);
            if (caCertificate != null)
            {
                restFetcher.Connect();
            }

            return new ControllerFetcher(restFetcher);
        }
    }
}
