/*
 * Declares the control channel client. Through IControlChannelEvents it carries all the remedy
 * events and the channel-closed event, and it reports its Connection state. Login and token
 * updates each take three tokens and return a boolean request handler. The client is IDisposable.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    using System;
    using Shared.Client.Tokens;

    /// <summary>
    /// Disconnected is 0, so an unset Connection reads as Disconnected; DisconnectReason likewise
    /// defaults to General.
    /// </summary>
    public enum Connection
    {
        Disconnected,
        Connected
    }

    public enum DisconnectReason
    {
        General,
        ApiIncompatible,
        InternalServerError
    }

    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);

    public enum GatewayStatus
    {
        TunnelUp,
        NoEntitlementToken,
        TokenInvalid,
        NoSession,
        NoVpndSubscription,
        ServerError
    }

    public interface IControlChannelClient : IControlChannelEvents, IControlChannelRemedyEvents, IDisposable
    {
        Connection Connection { get; }

        /// <summary>
        /// Returns a handler whose WaitForResult, ResultCollected and GetResult give the boolean
        /// outcome.
        /// </summary>
        IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken);

        IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
    }
}
