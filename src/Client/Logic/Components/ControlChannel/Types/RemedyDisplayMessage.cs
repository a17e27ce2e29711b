using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Remedy action that is received from a control channel and contains a message to display.
    /// </summary>
    public class RemedyDisplayMessage : IRemedyControlChannelAction
    {
        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
        }

        public string Message { get; set; }
        /// <summary>
        /// The identifier lets the controller match the user's reply to this prompt.
        /// </summary>
        public string ActionIdentifier { get; set; }

        public ControlChannelType Type => ControlChannelType.DisplayMessage;

        public override string ToString()
        {
            return $"[{nameof(RemedyDisplayMessage)}: Message '{Message}']";
        }
    }
}
