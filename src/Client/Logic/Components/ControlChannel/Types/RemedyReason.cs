/*
 * Remedy action holding a message, presentation properties and an action identifier, and reporting
 * itself with the Reason control channel type.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyReason : IRemedyControlChannelAction
    {
        public string Message { get; set; }

        public RemedyProperties RemedyProperties { get; set; }

        public string ActionIdentifier { get; set; }

        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// Fixed to Reason whatever the constructor receives.
        /// </summary>
        public ControlChannelType Type => ControlChannelType.Reason;

        public override string ToString()
        {
            // The action identifier is left out of this text; only message and properties appear.
            return $"[{nameof(RemedyReason)}: {nameof(Message)} '{Message}', {nameof(RemedyProperties)} '{RemedyProperties}']";
        }
    }
}
