using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Indicate that the last OTP was wrong, and that there is a error to present to the user
    /// </summary>
    public class RemedyOtpWithError : RemedyOtp
    {
        public RemedyOtpWithError(string message, RemedyProperties remedyProperties, string actionIdentifier, string errorMessage) : base(message, remedyProperties, actionIdentifier)
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// error message as a string, that should be presented to the user.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public override ControlChannelType Type => ControlChannelType.OtpWithError;

        public override string ToString()
        {
            return $"[RemedyOtpWithErrorMessage {Message} {RemedyProperties} {ErrorMessage}]";
        }
    }
}
