/*
 * Shows a message of the day unless its text equals the last one requested. Consume compares the
 * incoming text with the remembered one and skips it when equal. Otherwise it records the text and
 * requests a new action under a generated identifier. Process removes the action when the user
 * answers.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class MOTDHandler : UserActionLifeCycleHandler
    {
        private string _lastMessage;

        public MOTDHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is MotdConsumable blueprint))
            {
                return;
            }

            // Only the latest text is remembered, so a sequence A, B, A shows A twice. A null
            // first message equals the initial null field and is skipped.
            if (blueprint.Message == _lastMessage)
            {
                Log.Info("Motd already shown this session. Ignoring.");
                return;
            }

            var motdAction = new MessageOfTheDayAction(blueprint.Message)
            {
                ShowFullscreen = blueprint.ShowFullscreen
            };

            _lastMessage = blueprint.Message;
            RequestAction(motdAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is MessageOfTheDayAction motdAction)
            {
                Logic.RemoveRequest(motdAction);
            }
        }
    }
}
