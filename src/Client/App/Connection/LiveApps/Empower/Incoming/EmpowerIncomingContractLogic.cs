/*
 * Runs incoming contracts from the app against the client's current view action.
 * EmpowerContractLogic binds one contract at construction, and its public Process passes that
 * contract, with the view action and action center, to the subclass's Process.
 * EmpowerIncomingContractLogic caches the latest view action from the action center's update
 * event, runs a contract logic against it, and turns the outcome into the object sent back. It
 * also forwards a logout or a full shutdown to the action center, and Dispose detaches its event
 * handler.
 */
using Shared.Debug;
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public abstract class EmpowerContractLogic<TContract>
    {
        private readonly TContract _contract;

        protected EmpowerContractLogic(TContract contract)
        {
            _contract = contract;
        }

        protected abstract EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter);

        public EmpowerJsonRpcResult Process(IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            return Process(_contract, viewAction, empowerActionCenter);
        }
    }

    public class EmpowerIncomingContractLogic : IDisposable
    {
        private readonly EmpowerActionCenter _empowerActionCenter;
        /// <summary>
        /// Null until the action center raises its first view action update, so a contract
        /// processed before then receives a null view action; login contracts then answer with
        /// LoginStateInvalid.
        /// </summary>
        private IViewAction _viewAction;

        public EmpowerIncomingContractLogic(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
            _empowerActionCenter.OnViewActionUpdated += ViewActionUpdated;
        }

        public void Dispose()
        {
            _empowerActionCenter.OnViewActionUpdated -= ViewActionUpdated;
        }

        private void ViewActionUpdated(IViewAction viewAction)
        {
            _viewAction = viewAction;
        }

        public void Logout(bool shutdown = false)
        {
            if (shutdown)
            {
                // if called from App or backend it should fully shutdown the app
                _empowerActionCenter.ShutdownClient();
                return;
            }

            _empowerActionCenter.Logout();
        }

        /// <summary>
        /// Hands back the success payload or the error object itself, never the
        /// EmpowerJsonRpcResult wrapper.
        /// </summary>
        public object ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
        {
            return RunContractResponse(contractLogic).GetResultObject();
        }

        /// <summary>
        /// Any exception thrown while processing is logged and becomes the shared InternalError
        /// result (code -2), so the caller always gets a response object.
        /// </summary>
        private EmpowerJsonRpcResult RunContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
        {
            try
            {
                return contractLogic.Process(_viewAction, _empowerActionCenter);
            }
            catch (Exception e)
            {
                Log.Warn($"Contract could not be validated $'{e.Message}'");

                return EmpowerJsonRpcReturnCodes.InternalError;
            }
        }
    }
}
