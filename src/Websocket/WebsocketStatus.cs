/*
 * Open is value 0, so an uninitialized WebsocketStatus reads as Open.
 */
namespace Shared.Websocket
{
    public enum WebsocketStatus
    {
        Open,
        Connecting,
        Closed,
    }
}
