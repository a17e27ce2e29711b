/*
 * Declares one event for each control channel message kind, each typed by its own delegate, plus
 * an app update event that carries an AppsContract. Seven delegates match IControlChannelHandler's
 * methods in argument type, so a handler's methods can be subscribed as they are. OnAppUpdate has
 * no handler method to pair with.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    using Contracts;
    using Types;

    /// <summary>
    /// One delegate per prompt kind, matching the methods of IControlChannelHandler.
    /// </summary>
    public delegate void DisplayMessageDelegate(RemedyDisplayMessage remedyDisplayMessage);

    public delegate void OtpAuthenticationDelegate(RemedyOtp remedyOtp);

    public delegate void RenewPasswordDelegate(RemedyEnterPassword enterPassword);

    public delegate void ReasonDelegate(RemedyReason remedyReason);

    public delegate void TokenRenewalDelegate(TokenRenewal tokenRenewal);

    public delegate void TokenRevocationDelegate(TokenRevocation tokenRevocation);

    public delegate void SessionRemovedDelegate(SessionRemoved reason);

    /// <summary>
    /// The only delegate here that has no matching IControlChannelHandler method.
    /// </summary>
    public delegate void AppUpdateDelegate(AppsContract apps);
    
    public interface IControlChannelRemedyEvents
    {
        event DisplayMessageDelegate OnDisplayMessage;
        event OtpAuthenticationDelegate OnOtpAuth;
        /// <summary>
        /// The event name differs from its delegate: OnEnterPassword uses RenewPasswordDelegate,
        /// which pairs with the handler's RenewPassword.
        /// </summary>
        event RenewPasswordDelegate OnEnterPassword;
        event ReasonDelegate OnReason;
        event TokenRenewalDelegate OnTokenRenewal;
        event TokenRevocationDelegate OnTokenRevocation;
        event SessionRemovedDelegate OnSessionRemoved;
        event AppUpdateDelegate OnAppUpdate;
    }
}
