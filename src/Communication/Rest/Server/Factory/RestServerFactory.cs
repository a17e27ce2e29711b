using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        /// <summary>
        /// A loopback HTTP server on the port whose requests carry HTML form bodies.
        /// </summary>
        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service)
        {
            return HttpServerFactory.CreateServer(port, new WwwFormRestServerExecutor(service), "Form REST Server");
        }
    }
}
