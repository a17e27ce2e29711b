using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The <see cref="ControlChannelClient"/> has received a request from the controller, that the given claim token should be marked as revoked.
    ///
    /// This feature, eg. is used for Manual logout, and all existing claim tokens for the given entitled should be revoked so the user is logged out.
    /// Internally in the client, the next time we make a device/user request, we will notice that the claims token is not valid any more, and will cause a synchronous silent claims request.
    /// </summary>
    public class TokenRevocation : ITokenAction
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; set; }

        public string Reason { get; set; }

        public int TimeLeft { get; set; }

        public ControlChannelType Type => ControlChannelType.Revocation;

        public override string ToString()
        {
            return $"{nameof(TokenId)}: {TokenId}, {nameof(Type)}: {Type}";
        }
    }
}
