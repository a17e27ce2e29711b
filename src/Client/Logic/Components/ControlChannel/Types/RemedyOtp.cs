using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Remedy that represents a OTP remedy
    /// </summary>
    public class RemedyOtp : IRemedyControlChannelAction
    {
        /// <summary>
        /// Virtual so that RemedyOtpWithError can report OtpWithError while keeping the rest of the
        /// OTP data.
        /// </summary>
        public virtual ControlChannelType Type => ControlChannelType.Otp;

        public string Message { get; private set; }

        /// <summary>
        /// Contains RemedyProperties that rules the presentation to the User, defining when and where actions should be presented.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        public string ActionIdentifier { get; set; }

        /// <summary>
        /// if user has multiple auth devices (e.g Yubikey) the controller will include an entitlement name to indicate which device should be used.
        /// Client should prompt the user to present both Entitlement and OTP code.
        /// </summary>
        public string EntitlementName { get; set; }

        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
            Message = message;
        }

        public override string ToString()
        {
            return $"[{nameof(RemedyOtp)}: Message '{Message}', {nameof(RemedyProperties)} '{RemedyProperties}']";
        }
    }
}
