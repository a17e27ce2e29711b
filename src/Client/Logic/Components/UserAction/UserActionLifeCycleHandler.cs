/*
 * Base for remedy handlers. Consume turns blueprints into UI actions, and RequestAction locks an
 * identifier, hooks state and cancel events, and shows the action. Process handles actions that
 * the state hook enqueued after user input. The helpers for cancelling and for the timed success
 * check both remove the request and release the identifier.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public abstract class UserActionLifeCycleHandler
    {
        protected UserActionLifeCycleLogic Logic;

        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual void Consume(IConsumable action, ConsumableProperties props)
        {
        }

        public virtual void Process(IUserAction action)
        {
        }

        public void RequestAction(IUserAction action, ConsumableProperties props)
        {
            var actionId = $"action-{Logic.GenerateActionIdentifier()}";
            RequestAction(action, actionId, props);
        }

        /// <summary>
        /// With null props nothing is changed or shown. For a duplicate, this leaves the earlier
        /// action as it was.
        /// </summary>
        private void UpdateConsumableProps(IUserAction action, ConsumableProperties props)
        {
            if (props == null)
            {
                return;
            }

            action.ShowFullscreen = props.ShowFullscreen;
            action.Source = props.DisplayName;

            // Shown once with the requested fullscreen flag. When fullscreen was requested, a
            // second request follows with the flag cleared.
            Logic.RequestNewInput(action);

            if (!props.ShowFullscreen)
            {
                return;
            }

            // Force minimize 
            action.ShowFullscreen = false;
            Logic.RequestNewInput(action);
        }

        protected void RequestAction(IUserAction action,
            string id, ConsumableProperties props)
        {
            // If the lock fails, actionOrPrevious is the earlier action holding this identifier.
            // It receives the new props, and the new action is discarded without any events
            // attached.
            if (!Logic.LockActionIdentifier(action, id, out var actionOrPrevious))
            {
                // Different provider tries to show a same remedy type that has already been requested
                UpdateConsumableProps(actionOrPrevious, props);
                return;
            }

            action.OnStateUpdated += () =>
            {
                var state = action.State;
                // On user input, the action is marked busy and enqueued, so the subclass's Process
                // handles it. On Done, the identifier is released and the request removed.
                if (state == ActionState.UserInputReceived)
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                }

                if (state == ActionState.Done)
                {
                    Logic.ReleaseActionIdentifier(action);
                    Logic.RemoveRequest(action);
                }
            };
            action.OnCancel += () =>
            {
                RemoveCancelledAction(action);
            };

            // Shown only once the handlers are attached, so an immediate answer or cancel is handled.
            UpdateConsumableProps(action, props);
            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            Logic.RequestNewInput(action);
        }

        protected virtual void RemoveCancelledAction(IUserAction action)
        {
            // The regex inserts spaces into camel case, for example turning "OtpAction" into "Otp
            // Action" for the log line.
            Log.Info(Regex.Replace(action.GetType().Name,
                    "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ") +
                $" with message '{action.Message}' has been cancelled by the user.");

            Logic.RemoveRequest(action);
            Logic.ReleaseActionIdentifier(action);
        }

        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);

            // The success check stays visible for two seconds. Removal and release then run on a
            // continuation, not on the caller's thread.
            Task.Delay(2000).ContinueWith(_ =>
            {
                Logic.RemoveRequest(action);
                Logic.ReleaseActionIdentifier(action);
            });
        }
    }
}
