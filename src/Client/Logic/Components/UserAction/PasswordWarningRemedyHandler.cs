/*
 * Shows a password expiration warning built from the consumable's message and expiry date, under a
 * generated action identifier. The warning is removed when the user answers. Any other consumable
 * or action is ignored.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
    {
        public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable blueprint, ConsumableProperties props)
        {
            if (!(blueprint is PasswordWarningConsumable warning))
            {
                return;
            }

            var passwordExpirationAction = new PasswordExpirationAction(warning.Message, warning.Expires);

            RequestAction(passwordExpirationAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is PasswordExpirationAction passwordExpirationAction)
            {
                // Only the UI request is removed. The base class releases the identifier when the
                // state reaches Done or the action is cancelled.
                Logic.RemoveRequest(passwordExpirationAction);
            }
        }
    }
}
