/*
 * Seven connection statuses, from 0 (Idle) to 6 (Disconnected) in declaration order.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        PartiallyConnected,
        NoneConnected,
        Connected,
        Disconnecting,
        Disconnected
    }
}
