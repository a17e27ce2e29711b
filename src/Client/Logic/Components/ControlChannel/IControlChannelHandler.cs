/*
 * Receives each remedy prompt kind through its own method. The delegates in
 * IControlChannelRemedyEvents take the same argument types, so these methods can be attached to
 * those events directly.
 */
namespace Shared.Client.Logic.Components.ControlChannel
{
    using Types;

    public interface IControlChannelHandler
    {
        void DisplayMessage(RemedyDisplayMessage remedyDisplayMessage);
        void OtpAuthentication(RemedyOtp remedyOtp);
        void RenewPassword(RemedyEnterPassword enterPassword);
        void Reason(RemedyReason remedyReason);
        void TokenRenewal(TokenRenewal tokenRenewal);
        void TokenRevocation(TokenRevocation tokenRevocation);
        void SessionRemoved(SessionRemoved reason);
    }
}
