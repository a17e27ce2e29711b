/*
 * Converts between unsigned integers and fixed-size byte arrays in a chosen byte order, with the
 * size set by the type: two bytes for ushort, eight for ulong and long.
 */
using System;

namespace Shared.Websocket.ByteExtensions
{
    internal static class ByteConversionExtensions
    {
        internal static int ToBit(this bool value)
        {
            return value ? 1 : 0;
        }

        internal static ushort ToUInt16(this byte[] data, ByteOrder byteOrder)
        {
            return (ushort)ToUInt64(data, byteOrder, 2);
        }

        internal static ulong ToUInt64(this byte[] data, ByteOrder byteOrder)
        {
            return ToUInt64(data, byteOrder, 8);
        }

        internal static byte[] ToByteArray(this ushort value, ByteOrder byteOrder)
        {
            return ToByteArray((ulong)value, byteOrder, 2);
        }

        internal static byte[] ToByteArray(this long value, ByteOrder byteOrder)
        {
            return ToByteArray((ulong)value, byteOrder, 8);
        }

        private static ulong ToUInt64(byte[] data, ByteOrder byteOrder, int size)
        {
            ulong result = 0;
            for (var i = 0; i < size; i++)
            {
                // Big-endian takes bytes in array order and little-endian takes them from the end.
                // For example, {0x01, 0x02} gives 258 big-endian and 513 little-endian. Bytes past
                // size are ignored.
                var b = byteOrder == ByteOrder.BigEndian ? data[i] : data[size - 1 - i];
                result = (result << 8) | b;
            }
            return result;
        }

        private static byte[] ToByteArray(ulong value, ByteOrder byteOrder, int size)
        {
            var bytes = new byte[size];
            for (var i = 0; i < size; i++)
            {
                // Byte i holds bits 8i to 8i+7 and is placed from the right for big-endian. For
                // example, 258 as two bytes gives {0x01, 0x02}, or {0x02, 0x01} little-endian.
                bytes[byteOrder == ByteOrder.BigEndian ? size - 1 - i : i] = (byte)(value >> (8 * i));
            }
            return bytes;
        }
    }
}
