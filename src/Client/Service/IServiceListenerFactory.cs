/*
 * Declares a factory that creates service listeners; each listener is started with Start and torn
 * down either through IDisposable or through Dispose(bool), which also takes killConnections.
 */
using System;
using System.Security.Principal;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug.Interfaces;
using Shared.Proxy;
using Shared.Service.Interfaces;
using Shared.Utility.Version;

namespace Shared.Client.Service
{
    /// <summary>
    /// Handlers receive the SAML token contract itself.
    /// </summary>
    public delegate void SamlTokenReceived(SamlTokenContract token);

    public interface IServiceListener : IDisposable
    {
        void Start();
        void Dispose(bool killConnections);
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
