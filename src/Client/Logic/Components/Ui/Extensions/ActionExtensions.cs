using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class ActionExtensions
    {
        /// <summary>
        /// A task that becomes true when the action next reports that its processing is done, or
        /// false once the timeout passes first.
        /// </summary>
        public static Task<bool> CreateCompletionTask(this IProcessingAction action, int timeoutMilliseconds)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ProcessingDoneDelegate onProcessingDone = null;
            onProcessingDone = () =>
            {
                action.OnProcessingDone -= onProcessingDone;
                completion.TrySetResult(true);
            };
            action.OnProcessingDone += onProcessingDone;
            Task.Delay(timeoutMilliseconds).ContinueWith(_ =>
            {
                action.OnProcessingDone -= onProcessingDone;
                completion.TrySetResult(false);
            }, TaskScheduler.Default);
            return completion.Task;
        }

        /// <summary>
        /// The first pending action that is a view (login screen), or null.
        /// </summary>
        public static IViewAction FindFirstViewAction(this List<IAction> actions)
        {
            return actions.OfType<IViewAction>().FirstOrDefault();
        }

        public static List<IUserAction> GetUserActions(this List<IAction> actions)
        {
            return actions.OfType<IUserAction>().ToList();
        }
    }
}
