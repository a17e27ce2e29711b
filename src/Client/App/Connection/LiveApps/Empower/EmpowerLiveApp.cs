/*
 * Builds one Empower live app connection out of three parts. It creates an action-center adapter
 * over the consumer, incoming logic that serves JSON-RPC calls through EmpowerRpcService, and
 * outgoing logic that pushes contracts to the UI through a sender on the connection's worker.
 * Ready passes the stored parameters to the adapter and Shutdown shuts down the client. Dispose
 * disposes the adapter and both logic objects. The delegates at the end give the event signatures
 * that the adapter raises.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerLiveApp : LiveApp
    {
        public override IJsonRpcService JsonRpcService { get; }

        private readonly ReadyParams _readyParams;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;
        private readonly EmpowerActionCenter _empowerActionCenter;

        public EmpowerLiveApp(JsonRpcWorker jsonRpcWorker, IActionCenterConsumer actionCenter, ReadyParams readyParams, bool isMainConnection) : base(jsonRpcWorker, isMainConnection)
        {
            _readyParams = readyParams;

            // The adapter is created first because both the incoming and the outgoing logic are
            // built on this same instance.
            _empowerActionCenter = new EmpowerActionCenter(actionCenter);
            _incomingContractLogic = new EmpowerIncomingContractLogic(_empowerActionCenter);

            // The RPC service exposed to the base class is what sends incoming calls to the
            // incoming contract logic.
            JsonRpcService = new EmpowerRpcService(_incomingContractLogic);

            var contractSender = new EmpowerContractSender(JsonRpcWorker);

            _outgoingContractLogic = new EmpowerOutgoingContractLogic(_empowerActionCenter, contractSender);
        }

        public override void Ready()
        {
            // The parameters captured at construction are handed to the consumer only when Ready
            // is called.
            _empowerActionCenter.Ready(_readyParams);
        }

        public override void Dispose()
        {
            _empowerActionCenter.Dispose();
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
        }

        public override void Shutdown()
        {
            _empowerActionCenter.ShutdownClient();
        }
    }

    public delegate void ViewActionUpdatedDelegate(Logic.Components.Ui.ProviderActions.Types.IViewAction viewAction);

    public delegate void SitesUpdatedDelegate(List<Site> sites);

    public delegate void SendStateDelegate(ModelData modelData);

    public delegate void UserActionsUpdatedDelegate(List<IUserAction> userActions);

    public delegate void CurrentViewUpdatedDelegate(string view);

    public delegate void AppShortcutsUpdatedDelegate(List<AppShortcut> appShortcuts);
}
