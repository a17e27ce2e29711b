/*
 * Picks the live app implementation for a ready connection, sharing the same JSON-RPC worker and
 * action center with it. The readyParams value is used only by Empower apps, and the limited-RPC
 * flag is used only by Legacy apps.
 */
using Shared.Client.App.Connection.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Legacy;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Communication.JsonRpc;

namespace Shared.Client.App.Connection.LiveAppCreation
{
    public class LiveAppFactory
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly bool _useLimitedRpc;

        public LiveAppFactory(IActionCenterConsumer actionCenter, bool useLimitedRpc)
        {
            _actionCenter = actionCenter;
            _useLimitedRpc = useLimitedRpc;
        }

        public ILiveApp Create(JsonRpcWorker jsonRpcWorker, bool isMainConnection, LiveAppType liveAppType, ReadyParams readyParams)
        {
            switch (liveAppType)
            {
                case LiveAppType.Empower:
                    return new EmpowerLiveApp(jsonRpcWorker, _actionCenter, readyParams, isMainConnection);
                // Any value other than Empower, including Legacy, produces a LegacyLiveApp.
                case LiveAppType.Legacy:
                default:
                    return new LegacyLiveApp(jsonRpcWorker, _actionCenter, isMainConnection, _useLimitedRpc);
            }
        }
    }
}
