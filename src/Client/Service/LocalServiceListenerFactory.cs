/*
 * Builds a TCP service listener on a fixed port and passes along the action center and the
 * quit-on-connection-lost flag; each CreateServiceListener call returns a new listener that has
 * not been started.
 */
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Service
{
    public class LocalServiceListenerFactory : IServiceListenerFactory
    {
        private readonly int _servicePort;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;

        public LocalServiceListenerFactory(int servicePort, bool quitOnConnectionLost, ActionCenter actionCenter)
        {
            _servicePort = servicePort;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
        }

        public IServiceListener CreateServiceListener()
        {
            return new TcpServiceListener(_actionCenter, _servicePort, _quitOnConnectionLost);
        }
    }
}
