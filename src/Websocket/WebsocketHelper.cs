/*
 * Draws random bytes from one shared cryptographic generator, locking it for each call, to make
 * four-byte frame masking keys and a 16-byte Base64 handshake client key.
 */
using System;
using System.Security.Cryptography;

namespace Shared.Websocket
{
  public static class WebsocketHelper
  {
    private static readonly RandomNumberGenerator Rnd = RandomNumberGenerator.Create();

    public static byte[] CreateMaskingKey()
    {
      var maskingKey = new byte[4];
      lock (Rnd)
      {
        Rnd.GetBytes(maskingKey);
      }
      return maskingKey;
    }

    public static string CreateClientKey()
    {
      var key = new byte[16];

      lock (Rnd)
      {
        Rnd.GetBytes(key);
      }

      return Convert.ToBase64String(key);
    }
  }
}
