using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Launcher
{
    /// <summary>
    /// Text channel to the tunnel-driver service: loopback TCP, one JSON message per line.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly int _port;

        public TcpTextCommunicationFactory(int port)
        {
            _port = port;
        }

        public ITextMessageCommunication Create()
        {
            var socket = new SocketCommunication(new Uri($"tcp://127.0.0.1:{_port}"), null, "tunDriverPipe");
            socket.Connect();
            return new TextLineStreamToMessageCommunication(socket);
        }
    }
}
