using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Represents the controller telling the client that a claims token is about to expire.
    ///
    /// Claims tokens may or may not always need to be renewed, and if it should be available via the GUI depends on the type of claims token.
    /// (Claims tokens can be refreshed silently without the GUI controller).
    /// </summary>
    public class TokenRenewal : ITokenAction
    {
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; set; }
        public int TimeLeft { get; set; }

        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString()
        {
            return $"{nameof(TokenId)}: {TokenId}, {nameof(Type)}: {Type}";
        }
    }
}
