using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Insert's fail because of defect in client SDK (eg. two clients connected to the same uri, both trying to use the same Control Channel session)
    /// or that the client is unable to process the control channel messages in a timely manner.
    ///
    /// This action identifies that session removed reason is a json-rpc id.
    /// </summary>
    public class SessionRemoved : IControlChannelAction
    {
        /// <summary>
        /// Raw is the json-rpc id from the session-removed message.
        /// </summary>
        public SessionRemoved(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public override string ToString()
        {
            return $"[{nameof(SessionRemoved)}: Token '{Raw}']";
        }
    }
}
