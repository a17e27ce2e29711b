namespace Shared.Websocket.ByteExtensions
{
    /// <summary>
    /// Marked byte, so the value is one byte when stored.
    /// </summary>
    enum ByteOrder : byte
    {
        LittleEndian,
        BigEndian
    }
}
