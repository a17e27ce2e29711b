/*
 * Adds the channel-closed event, which carries a DisconnectReason, to the remedy events.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelEvents : IControlChannelRemedyEvents
    {
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
