/*
 * Turns a frame into wire bytes: a two-octet head, an optional extended length, the masking key if
 * masked, then the payload, XORed with the key when masked.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket
{
  public static class WebsocketFrameSerializer
  {
    public static byte[] SerializeFrame(WebsocketFrame frame)
    {
      var byteList = new List<byte>();

      int length;
      byte[] extraSize;

      // A missing payload is sent as empty.
      var payload = frame.Payload ?? new WebsocketPayload(new byte[0]);

      // Example: a 300-byte payload uses length code 126 plus two big-endian octets 0x01 0x2C;
      // from 65536 bytes on, it uses code 127 plus eight octets.
      if (payload.Data.Length < 126)
      {
        length = payload.Data.Length;
        extraSize = null;
      }
      else if (payload.Data.Length < 65536)
      {
        length = 126;
        extraSize = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
      }
      else
      {
        length = 127;
        extraSize = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
      }

      int head;
      // Bits are packed from the top: FIN, RSV1 to RSV3, the 4-bit opcode, the mask bit, then the
      // 7-bit length. For example, a final unmasked text frame of 5 bytes gives 0x81 0x05.
      head = frame.IsFin.ToBit();
      head = (head << 1) + frame.IsRsv1.ToBit();
      head = (head << 1) + frame.IsRsv2.ToBit();
      head = (head << 1) + frame.IsRsv3.ToBit();
      head = (head << 4) + (byte)frame.Opcode;
      head = (head << 1) + frame.IsMasked.ToBit();
      head = (head << 7) + length;

      byteList.AddRange(((ushort)head).ToByteArray(ByteOrder.BigEndian));


      if (extraSize != null)
      {
        byteList.AddRange(extraSize);
      }

      if (frame.IsMasked)
      {
        byteList.AddRange(frame.MaskingKey);

        var masked = new byte[payload.Data.Length];
        WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, masked, 0, frame.MaskingKey);
        byteList.AddRange(masked);
      }
      else if(payload.Data != null)
      {
        byteList.AddRange(payload.Data);
      }

      return byteList.ToArray();
    }
  }
}
