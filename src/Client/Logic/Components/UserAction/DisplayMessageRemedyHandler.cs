/*
 * Turns a display-message remedy into a UI message action and withdraws it once the user answers.
 * Consume passes the remedy's own identifier to the base RequestAction, so a repeat with the same
 * identifier updates the action already shown. Process does no validation.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
    {
        public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyDisplayMessage blueprint)
            {
                var displayMessageAction = new DisplayMessageAction(blueprint.Message);
                RequestAction(displayMessageAction, blueprint.ActionIdentifier, props);
            }
        }

        public override void Process(IUserAction action)
        {
            if (action is DisplayMessageAction)
            {
                // Only the UI request is removed here. The base class releases the identifier lock
                // when the state reaches Done or the action is cancelled.
                Logic.RemoveRequest(action);
            }
        }
    }
}
