/*
 * XORs each byte with the masking key, cycling through the key by index; since XOR undoes itself,
 * unmasking calls the same routine. The key index counts from the start of the input range, not
 * from the start of the array.
 */
using System.Collections.Generic;

namespace Shared.Websocket
{
  public static class WebsocketMasking
  {
    public static void MaskPayload(IList<byte> input, int inputOffset, int inputLength, IList<byte> output, int outputOffset, byte[] maskingKey)
    {
      for (var i = 0; i < inputLength; i++)
      {
        output[i + outputOffset] = (byte)(input[i + inputOffset] ^ maskingKey[i % maskingKey.Length]);
      }
    }

    public static void UnmaskPayload(IList<byte> input, int inputOffset, int inputLength, IList<byte> output, int outputOffset, byte[] maskingKey)
    {
      MaskPayload(input, inputOffset, inputLength, output, outputOffset, maskingKey);
    }
  }
}
