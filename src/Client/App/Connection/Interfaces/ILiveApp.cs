/*
 * Contract for a live app connection, exposing its JSON-RPC service, readiness, disconnect wait,
 * service upgrade and shutdown.
 */
using System;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Client.App.Connection.Interfaces
{
    public interface ILiveApp : IDisposable
    {
        void Ready();
        IJsonRpcService JsonRpcService { get; }
        bool IsMainConnection { get; }
        void WaitDisconnect();
        void UpgradeService();
        void Shutdown();
    }
}
