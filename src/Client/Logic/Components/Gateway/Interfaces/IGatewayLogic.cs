/*
 * Gateway logic that is pumped by Process with the current Time and reports a LogicStatus and a
 * gateway name. Callers can add a timeout buffer, change the timeout behavior, force a reconnect
 * and dispose it.
 */
namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    using System;
    using Shared.Base.Types;

    public interface IGatewayLogic: IDisposable
    {
        LogicStatus Status { get; }

        string GatewayName { get; }

        void Process(Time currentTime);
        void AddTimeoutBuffer(int timeout);
        void ChangeTimeoutBehavior(Timeout.Behavior behavior);

        void ForceReconnect();
    }
}
