/*
 * Tags control channel actions with a ControlChannelType, whose values run from 0 (DisplayMessage)
 * to 9 (Unknown) in declaration order.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum ControlChannelType
    {
        DisplayMessage,
        Otp,
        OtpWithError,
        OtpWithSeed,
        Reason,
        RenewPassword,
        Renewal,
        Revocation,
        SessionRemoved,
        Unknown
    }

    public interface IControlChannelAction
    {
        ControlChannelType Type { get; }
    }
}
