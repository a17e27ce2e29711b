namespace Shared.Websocket
{
    /// <summary>
    /// Open is listed first, so a default value reads as Open.
    /// </summary>
    public enum WebsocketStatus
    {
        Open,
        Connecting,
        Closed,
    }
}
