using Shared.Base.Stream.Interfaces;
using Shared.Openssl.Server;
using Shared.Service.Interfaces;

namespace Launcher
{
    /// <summary>
    /// The configurator's channel in service mode: a loopback TCP listener; ServiceListener frames
    /// one JSON message per line on each connection.
    /// </summary>
    public class TcpServiceServerCommunicationFactory : IServiceServerCommunicationFactory
    {
        private readonly int _port;

        public TcpServiceServerCommunicationFactory(int port)
        {
            _port = port;
        }

        public ICommunicationServer Create(bool start = true)
        {
            var listener = new TcpSocketListener(_port, "Configurator", false);
            if (start)
            {
                listener.Start();
            }
            return listener;
        }
    }
}
