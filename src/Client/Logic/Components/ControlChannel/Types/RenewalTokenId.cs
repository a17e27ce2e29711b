using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Represents the controller telling the client that a claims token is about to expire.
    /// 
    /// Claims tokens may or may not always need to be renewed, and if it should be available via the GUI depends on the type of claims token.
    /// (Claims tokens can be refreshed silently by the Controller).
    /// </summary>
    public class RenewalTokenId : IControlChannelAction
    {
        /// <summary>
        /// Raw holds the token id exactly as the controller sent it. Nothing is parsed here.
        /// </summary>
        public RenewalTokenId(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        /// <summary>
        /// This shares the Renewal type with TokenRenewal. Consumers that need the payload tell the
        /// two apart by their class.
        /// </summary>
        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString()
        {
            return $"[{nameof(RenewalTokenId)}: Token '{Raw}']";
        }
    }
}
