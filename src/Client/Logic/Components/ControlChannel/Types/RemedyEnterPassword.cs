using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Remedy that represents a entering a password.
    /// </summary>
    public class RemedyEnterPassword : IRemedyControlChannelAction
    {
        public string Message { get; set; }

        /// <summary>
        /// Contains RemedyProperties that rules the presentation to the User, defining when and where actions should be presented.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        public string ActionIdentifier { get; set; }

        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        /// <summary>
        /// This type maps to RenewPassword, not to a separate enter-password type.
        /// </summary>
        public ControlChannelType Type => ControlChannelType.RenewPassword;

        public override string ToString()
        {
            return $"[{nameof(RemedyEnterPassword)}: Message '{Message}', {nameof(RemedyProperties)} '{RemedyProperties}']";
        }
    }
}
