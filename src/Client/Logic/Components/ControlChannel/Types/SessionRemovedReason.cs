using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Insert's fail because of defect in client SDK (eg. two clients connected to the same uri, both trying to use the same Control Channel session)
    /// or that the client is unable to process the control channel messages in a timely manner.
    ///
    /// This action identifies that session removed reason is the reason.
    /// </summary>
    public class SessionRemovedReason : IControlChannelAction
    {
        public SessionRemovedReason(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        /// <summary>
        /// This reports the same SessionRemoved type as SessionRemoved, so only the class tells the
        /// reason apart from the id.
        /// </summary>
        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public override string ToString()
        {
            return $"[{nameof(SessionRemovedReason)}: Token '{Raw}']";
        }
    }
}
