/*
 * Decodes a frame header in two passes, because its size is known only after the first two octets.
 * Parse reads the flags, opcode, mask bit and 7-bit length. ParseExtended then reads the extended
 * length and masking key from a buffer holding the whole header.
 */
namespace Shared.Websocket
{
  using System;
  using Shared.Websocket.ByteExtensions;

  public static class WebsocketFrameParser
  {
    public static WebsocketFrame Parse(byte[] data)
    {
      var frame = new WebsocketFrame {PayloadOffset = 2};

      frame.IsFin = (data[0] & 128) == 128;
      frame.IsRsv1 = (data[0] & 64) == 64;
      frame.IsRsv2 = (data[0] & 32) == 32;
      frame.IsRsv3 = (data[0] & 16) == 16;

      frame.Opcode = (WebsocketOpcode)(data[0] & 15);

      frame.IsMasked = (data[1] & 128) == 128;

      var payloadLen = (byte)(data[1] & 127);
      // Length codes 126 and 127 mean a 2- or 8-octet big-endian length follows. For example,
      // second octet 0xFE gives masked, 2 extra length octets and ExtraHeaderOctetSize 6.
      frame.PayloadLengthHeaderExtraOctetCount = payloadLen < 126 ? 0 : payloadLen < 127 ? 2 : 8;
      frame.ExtraHeaderOctetSize = frame.PayloadLengthHeaderExtraOctetCount + (frame.IsMasked ? 4 : 0);

      frame.PayloadLength = payloadLen;

      return frame;
    }

    public static void ParseExtended(ref WebsocketFrame frame, byte[] data)
    {
      if (frame.PayloadLengthHeaderExtraOctetCount > 0)
      {
        var sizeOctets = new byte[frame.PayloadLengthHeaderExtraOctetCount];
        // Extended length octets start at offset 2 and the masking key follows them, so each step
        // advances PayloadOffset past what it read.
        var start = frame.PayloadOffset;
        Buffer.BlockCopy(data, start, sizeOctets, 0, frame.PayloadLengthHeaderExtraOctetCount);
        frame.PayloadOffset += frame.PayloadLengthHeaderExtraOctetCount;

        frame.PayloadLength = frame.PayloadLengthHeaderExtraOctetCount == 2
                                ? sizeOctets.ToUInt16(ByteOrder.BigEndian)
                                : sizeOctets.ToUInt64(ByteOrder.BigEndian);

      }

      if (frame.IsMasked)
      {
        frame.MaskingKey = new byte[4];
        Array.Copy(data, frame.PayloadOffset, frame.MaskingKey, 0, 4);
        frame.PayloadOffset += 4;
      }
      else
      {
        frame.MaskingKey = null;
      }
    }
  }
}
