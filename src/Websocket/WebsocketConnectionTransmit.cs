/*
 * Builds outgoing frames and writes each one to the stream with a single Send. Ping, pong and
 * close frames go out whole with FIN set, while data is cut into frames of at most 64 KiB. When
 * masking is requested, a frame gets a fresh random key before SendWebsocketFrame serializes it.
 */
using System;
using Shared.Websocket.ByteExtensions;
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket
{
  public static class WebsocketConnectionTransmit
  {
    private static void SetMask(WebsocketFrame frame)
    {
      frame.IsMasked = true;
      frame.MaskingKey = WebsocketHelper.CreateMaskingKey();
    }

    public static void SendPingMessage(ICommunication stream, bool mask)
    {
      Shared.Debug.Log.Trace("SendPingMessage");
      var pingFrame = new WebsocketFrame()
                      {
                        Opcode = WebsocketOpcode.Ping,
                        IsFin = true
                      };

      if (mask) { SetMask(pingFrame); }

      SendWebsocketFrame(stream, pingFrame);
    }

    /// <summary>
    /// The pong echoes the ping's payload, which the caller has already unmasked.
    /// </summary>
    public static void SendPongMessage(ICommunication stream, WebsocketPayload pingData, bool mask)
    {
      var pongFrame = new WebsocketFrame()
                      {
                        Opcode = WebsocketOpcode.Pong,
                        Payload = pingData,
                        IsFin = true
                      };

      if (mask) { SetMask(pongFrame); }

      SendWebsocketFrame(stream, pongFrame);
    }

    public static void SendCloseMessage(ICommunication stream, ushort reason, bool mask)
    {
      var reasonFrame = new WebsocketFrame()
                        {
                          Opcode = WebsocketOpcode.Close,
                          Payload = new WebsocketPayload(reason.ToByteArray(ByteOrder.BigEndian)),
                          IsFin = true
                        };

      if (mask) { SetMask(reasonFrame); }

      SendWebsocketFrame(stream, reasonFrame);
    }

    public static void SendWebsocketData(ICommunication stream, bool isBinary, byte[] octets, bool masked)
    {
      var maxFrameSize = 64 * 1024;

      var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;
      var remain = octets.Length;
      var offset = 0;
      // Example: 150000 bytes go out as a 65536-byte Text frame, a 65536-byte Continuation, then
      // an 18928-byte Continuation with FIN. An empty array sends no frame at all.
      while (remain > 0)
      {
        var size = Math.Min(remain, maxFrameSize);

        remain -= size;

        var data = new byte[size];
        Array.Copy(octets, offset, data, 0, size);
        var frame = WebsocketFrameConstructor.ConstructFrame(opcode, data, remain == 0, masked); 

        offset += size;
        // Only the first frame carries the Text or Binary opcode; every later one is a
        // continuation.
        opcode = WebsocketOpcode.Continuation;

        SendWebsocketFrame(stream, frame);
      }
    }

    public static void SendWebsocketFrame(ICommunication stream, WebsocketFrame frame)
    {
      var frameBuffer = WebsocketFrameSerializer.SerializeFrame(frame);

      stream.Send(frameBuffer);
    }
  }
}
