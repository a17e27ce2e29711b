using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Indicator that the active claims token is about to expire. May or may not need a renewal.
    /// </summary>
    public class RevocationTokenId : IControlChannelAction
    {
        /// <summary>
        /// Raw is the token id text exactly as received.
        /// </summary>
        public RevocationTokenId(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        /// <summary>
        /// This shares the Revocation type with TokenRevocation.
        /// </summary>
        public ControlChannelType Type => ControlChannelType.Revocation;

        public override string ToString()
        {
            return $"[{nameof(RevocationTokenId)}: Token '{Raw}']";
        }
    }
}
