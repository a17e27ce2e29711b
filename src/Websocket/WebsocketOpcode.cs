namespace Shared.Websocket
{
    /// <summary>
    /// Byte-sized frame opcodes; 0x3 to 0x7 and 0xB to 0xF have no name here.
    /// </summary>
    public enum WebsocketOpcode: byte
    {
        Continuation = 0x0,
        Text = 0x1,
        Binary = 0x2,
        Close = 0x8,
        Ping = 0x9,
        Pong = 0xA
    }
}
