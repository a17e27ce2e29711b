/*
 * Prompts for a SAML password step identified by a name. The name and message go out in the
 * contract along with ShowSuccessfulCheck, and a response from the interface submits the action
 * without reading any contract field.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordSamlAction : UserAction<LiveEnterPasswordSamlActionContract>
    {
        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }

        /// <summary>
        /// The name comes before the message in this constructor; remedyProperties must be non-null
        /// because its DisplayName is read for the base.
        /// </summary>
        public EnterPasswordSamlAction(string name, string message, RemedyProperties remedyProperties) : base(message, remedyProperties.DisplayName)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        protected override void SubmitResponse(LiveEnterPasswordSamlActionContract contract)
        {
            Log.Trace("[FeedTask: EnterPasswordSamlAction]");
            Submit();
        }

        protected override LiveEnterPasswordSamlActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: enterPasswordSaml]");
            return new LiveEnterPasswordSamlActionContract(Name, Message, ShowSuccessfulCheck);
        }
    }
}
