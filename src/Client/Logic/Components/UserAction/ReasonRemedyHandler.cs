/*
 * Asks the user for a reason text and records it as a claim. Consume creates a ReasonAction from
 * the remedy's claim suffix, message and display name. Process shows the prompt again on empty
 * input. Otherwise it passes the suffix and text to the injected claims handler and shows the
 * timed success check.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class ReasonRemedyHandler : UserActionLifeCycleHandler
    {
        private readonly IUntrustedClaimsHandler _claimsHandler;

        public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IUntrustedClaimsHandler claimsHandler) : base(logic)
        {
            _claimsHandler = claimsHandler;
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyReason blueprint))
            {
                return;
            }

            var remedyProps = blueprint.RemedyProperties;
            var reasonAction = new ReasonAction(remedyProps.ClaimSuffix, blueprint.Message, remedyProps.DisplayName);

            RequestAction(reasonAction, blueprint.ActionIdentifier, props);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is ReasonAction reasonAction))
            {
                return;
            }

            // Null or empty text keeps the prompt open without an error message, so no claim is
            // added until text is entered.
            if (string.IsNullOrEmpty(reasonAction.Reason))
            {
                Logic.RequestNewInput(reasonAction);
                return;
            }

            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);

            ShowSuccessfulFeedback(action);
        }
    }
}
