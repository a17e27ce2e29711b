/*
 * Turns asynchronous UI action processing into blocking calls that yield JSON-RPC results.
 * ProcessAction runs a caller-supplied step on a processing action, waits for it to finish within
 * a timeout and maps the outcome to success, timeout or an error carrying the action's messages.
 * GetViewActionTask resolves to the next view action the action center publishes, or null once its
 * timeout passes. WaitUntilConditionTask builds on it, testing the current view action and then
 * each new one until a condition holds or an overall timeout expires; WaitUntilCondition is its
 * blocking form. Every wait ends in Task.Result, so callers block their own thread.
 */
using System;
using System.Linq;
using System.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Utilities
{
    public static class EmpowerLogicUtilities
    {
        /// <summary>
        /// Only IProcessingAction instances can be awaited, so any other action yields
        /// InternalError at once and actionFunc is never called. The bool return matches the
        /// result: true only with GeneralSuccess.
        /// </summary>
        public static bool ProcessAction(IAction action, System.Action<IAction> actionFunc, out EmpowerJsonRpcResult jsonRpcResult)
        {
            jsonRpcResult = null;
            if (!(action is IProcessingAction processingAction))
            {
                jsonRpcResult = EmpowerJsonRpcReturnCodes.InternalError;
                return false;
            }

            // Null entries are dropped and the remaining messages are joined with " - ", so two
            // errors "A" and "B" become "A - B". They are read when processing ends, because the
            // model sent right after clears them.
            string errorString = null;
            // The ??= keeps the first reading if OnProcessingDone is raised more than once during
            // this call.
            ProcessingDoneDelegate readErrors = () => errorString ??= string.Join(" - ", action.GetErrorMessages().Where(err => err != null).Select(err => err.Message));
            processingAction.OnProcessingDone += readErrors;
            // The completion task is created before actionFunc runs, so it is already waiting when
            // the action starts processing.
            var task = processingAction.CreateCompletionTask(EmpowerJsonRpcConstants.JsonRpcTimeout);
            actionFunc(action);
            // Blocks until processing completes or JsonRpcTimeout passes; false here is treated as
            // a timeout below.
            var completed = task.Result;
            // Unsubscribing here stops the handler from capturing errors from later processing of
            // the same action.
            processingAction.OnProcessingDone -= readErrors;
            if (!completed)
            {
                jsonRpcResult = EmpowerJsonRpcReturnCodes.TimeoutError;
                return false;
            }

            // Any non-empty joined error text turns a completed run into a FunctionErrorReturnCode
            // error.
            if (!string.IsNullOrEmpty(errorString))
            {
                jsonRpcResult = EmpowerJsonRpcResult.CreateError(EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode,
                    errorString);
                return false;
            }

            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
            return true;
        }

        /// <summary>
        /// Wait for the next view action update, or null after <paramref name="timeout"/>.
        /// </summary>
        public static System.Threading.Tasks.Task<IViewAction> GetViewActionTask(EmpowerActionCenter actionCenter, int timeout = EmpowerJsonRpcConstants.JsonRpcTimeout)
        {
            // The task resolves once: to the first view action published after subscription, or to
            // null when the token fires after timeout milliseconds.
            var cancellationSource = new CancellationTokenSource(timeout);
            var taskCompletionSource = new System.Threading.Tasks.TaskCompletionSource<IViewAction>();
            // The lock keeps the update handler and the timeout callback from interleaving, so
            // only one of them unsubscribes and sets the result first.
            var locker = new object();
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            ViewActionUpdatedDelegate onViewActionUpdated = null;
            onViewActionUpdated = updatedViewAction =>
            {
                lock (locker)
                {
                    if (taskCompletionSource.Task.IsCompleted)
                    {
                        return;
                    }

                    actionCenter.OnViewActionUpdated -= onViewActionUpdated;
                    taskCompletionSource.TrySetResult(updatedViewAction);
                }
            };

            // Subscribing before the timeout is registered means only updates raised after this
            // call count; the current ViewAction is never returned here.
            actionCenter.OnViewActionUpdated += onViewActionUpdated;
            cancellationSource.Token.Register(() =>
            {
                lock (locker)
                {
                    actionCenter.OnViewActionUpdated -= onViewActionUpdated;
                    // TrySetResult is a no-op if an update already completed the task, so a late
                    // timeout cannot overwrite a real view action.
                    taskCompletionSource.TrySetResult(null);
                    cancellationSource.Dispose();
                }
            });

            return taskCompletionSource.Task;
        }
        
        /// <summary>
        /// Wait until a condition is fulfilled in a view model, giving up after <paramref name="retryTimeout"/>.
        /// </summary>
        public static bool WaitUntilCondition(Func<IViewAction, bool> conditionAction, EmpowerActionCenter actionCenter, out IViewAction foundViewAction, int retryTimeout = EmpowerJsonRpcConstants.WaitActionTimeout, int actionTimeout = EmpowerJsonRpcConstants.JsonRpcTimeout)
        {
            foundViewAction = null;
            var task = WaitUntilConditionTask(conditionAction, actionCenter, retryTimeout, actionTimeout);
            // Blocks the caller until the condition task resolves; on timeout the out value is
            // null and the result false.
            var result = task.Result;
            foundViewAction = result.Item2;
            return result.Item1;
        }

        /// <summary>
        /// Wait until a condition is fulfilled in a view model, giving up after <paramref name="retryTimeout"/>.
        /// </summary>
        public static System.Threading.Tasks.Task<Tuple<bool, IViewAction>> WaitUntilConditionTask(Func<IViewAction, bool> conditionAction, EmpowerActionCenter actionCenter, int retryTimeout = EmpowerJsonRpcConstants.WaitActionTimeout, int actionTimeout = EmpowerJsonRpcConstants.JsonRpcTimeout)
        {
            // retryTimeout bounds the whole search while actionTimeout bounds each single wait for
            // an update.
            var cancellationSource = new CancellationTokenSource(retryTimeout);
            System.Threading.Tasks.TaskCompletionSource<Tuple<bool, IViewAction>> taskCompletionSource = new System.Threading.Tasks.TaskCompletionSource<Tuple<bool, IViewAction>>();
            cancellationSource.Token.Register(() =>
            {
                // An earlier successful TrySetResult wins; otherwise the overall timeout reports
                // (false, null).
                taskCompletionSource.TrySetResult(new Tuple<bool, IViewAction>(false, null));
                cancellationSource.Dispose();
            });
            
            var factory = new System.Threading.Tasks.TaskFactory();
            
            // Passing the token means the loop never starts if the timeout has already fired, in
            // which case the registered callback still supplies the result.
            factory.StartNew(() =>
            {
                var currentViewAction = actionCenter.ViewAction;
                // The current view action is tested first, so a condition that already holds
                // returns without waiting for any update.
                if (conditionAction(currentViewAction))
                {
                    taskCompletionSource.TrySetResult(new Tuple<bool, IViewAction>(true, currentViewAction));
                    return;
                }
                
                // Each pass waits up to actionTimeout. For example, with retryTimeout 10 s and
                // actionTimeout 3 s, waits begin at 0, 3, 6 and 9 s, although the returned task
                // resolves at 10 s.
                while (!cancellationSource.IsCancellationRequested)
                {
                    var task = GetViewActionTask(actionCenter, actionTimeout);

                    var viewAction = task.Result;
                    // A wait that times out gives null, so conditions must accept null; an "is"
                    // type test simply returns false for it.
                    if (conditionAction(viewAction))
                    {
                        taskCompletionSource.TrySetResult(new Tuple<bool, IViewAction>(true, viewAction));
                    }
                }

            }, cancellationSource.Token);

            return taskCompletionSource.Task;
        }
    }
}
