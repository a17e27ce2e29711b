/*
 * Byte-backed and internal by default: LittleEndian 0, BigEndian 1.
 */
namespace Shared.Websocket.ByteExtensions
{
    enum ByteOrder : byte
    {
        LittleEndian,
        BigEndian
    }
}
