/*
 * Shared base for both ends of a websocket: it buffers raw stream reads, cuts complete frames out
 * of that buffer, joins text fragments into messages and answers control frames in place.
 * ReadMessage drives receiving, appending reads to _memoryStream until ReturnTextIfComplete yields
 * a string. SendMessage splits text into frames through WebsocketConnectionTransmit, but refuses
 * once no frame has been received for 15 seconds. Subclasses do the handshake and then call
 * StartLogic, which starts a background pinger; Dispose stops it and closes the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Utility.Thread;
using Shared.Websocket.ByteExtensions;
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket
{
  public class WebsocketConnection : ITextMessageCommunication, IDisposable
  {
    public delegate void WebsocketStatusDelegate(WebsocketStatus status);

    /// <summary>
    /// Seconds without a complete received frame after which SendMessage refuses to send.
    /// </summary>
    private const float WebsocketReceiveTimeout = 15.0f;

    private readonly bool _useMasking;
    /// <summary>
    /// Holds received bytes not yet consumed; after each consumed frame it is rebuilt so that the
    /// next frame starts at position 0.
    /// </summary>
    private MemoryStream _memoryStream = new MemoryStream();
    /// <summary>
    /// Collects the payloads of a fragmented text message until its FIN frame arrives.
    /// </summary>
    private MemoryStream _textFragments = new MemoryStream();
    private bool _running = true;
    private DateTime _lastPacketReceiveTime = DateTime.UtcNow;
    private DateTime _lastPacketSentTime = DateTime.UtcNow;
    private WebsocketConnectionLogicUpdater _updater;
    protected Task ReadTask;

    protected ICommunication Stream;
    private readonly string _name;

    public WebsocketConnection(ICommunication stream, bool useMasking, string name)
    {
      _useMasking = useMasking;
      SetStatus(WebsocketStatus.Closed);

      Stream = stream;
      _name = name;
    }

    public double TimeSinceLastPacketReceive => (DateTime.UtcNow - _lastPacketReceiveTime).TotalSeconds;
    public double TimeSinceLastPacketSent => (DateTime.UtcNow - _lastPacketSentTime).TotalSeconds;

    public WebsocketStatus Status { get; private set; }

    public event WebsocketStatusDelegate OnNewStatus;

    protected void SetStatus(WebsocketStatus status)
    {
      Status = status;
      NotifyNewStatus(Status);
    }

    private void NotifyNewStatus(WebsocketStatus status)
    {
      if (OnNewStatus != null) OnNewStatus(status);
    }

    private void HandlePing(WebsocketFrame frame)
    {
      Shared.Debug.Log.Trace("Received ping message");
      WebsocketConnectionTransmit.SendPongMessage(Stream, new WebsocketPayload(UnmaskTextIfNeeded(frame)), _useMasking);
      _lastPacketSentTime = DateTime.UtcNow;
    }

    private static void HandlePong()
    {
      Shared.Debug.Log.Trace("Received Pong message");
    }

    private void HandleClose(WebsocketFrame frame)
    {
      ushort closeReason = 0;
      // A close code is read only when the payload has at least two octets; otherwise 0 is logged.
      if (frame.PayloadLength >= sizeof(ushort)) { 
        closeReason = UnmaskTextIfNeeded(frame).ToUInt16(ByteOrder.BigEndian);
      }
      Shared.Debug.Log.Trace( string.Format("Received close message:{0}", closeReason));
      SetStatus(WebsocketStatus.Closed);
      // Throwing ends ReadMessage with an IOException, so the reading caller learns of the close.
      throw new IOException("Connection closed by peer.");
    }

    public void Close(ushort reason)
    {
      Shared.Debug.Log.Trace("Send close message");
      WebsocketConnectionTransmit.SendCloseMessage(Stream, reason, _useMasking);
    }

    private static byte[] UnmaskTextIfNeeded(WebsocketFrame frame)
    {
      var payload = frame.Payload.Data;

      var octets = payload;
      if (frame.IsMasked)
      {
        octets = new byte[payload.Length];
        // Masked payloads are copied into a new array; unmasked ones are returned as the same
        // array.
        WebsocketMasking.UnmaskPayload(payload, 0, payload.Length, octets, 0, frame.MaskingKey);
      }

      return octets;
    }

    /// <summary>
    /// Checks without consuming anything. For example, first octets 0x81 0xFE need 8 buffered bytes
    /// for the header, and a length field of 300 then needs 308 bytes in all.
    /// </summary>
    private bool IsCompleteFrameAndPayloadReceived(out WebsocketFrame outFrame)
    {
      outFrame = null;

      if (_memoryStream.Length < 2) { 
        return false;
      }

      var firstTwoOctets = new byte[2];
      _memoryStream.Seek(0, SeekOrigin.Begin);
      _memoryStream.Read(firstTwoOctets, 0, firstTwoOctets.Length);
      // The position is put back at the end so that later writes append.
      _memoryStream.Seek(0, SeekOrigin.End);

      var frame = WebsocketFrameParser.Parse(firstTwoOctets);

      if (_memoryStream.Length < 2 + frame.ExtraHeaderOctetSize) {
        return false;
      }

      var readBytes = 2 + frame.ExtraHeaderOctetSize;
      var secondPartHeader = new byte[readBytes];
      _memoryStream.Seek(0, SeekOrigin.Begin);
      _memoryStream.Read(secondPartHeader, 0, readBytes);
      _memoryStream.Seek(0, SeekOrigin.End);

      WebsocketFrameParser.ParseExtended(ref frame, secondPartHeader);

      // Keeps offset plus length within int range, since ReadPayload casts that sum to int and
      // allocates arrays from it.
      if (frame.PayloadLength > (ulong)(int.MaxValue - frame.PayloadOffset)) {
        throw new IOException("Websocket frame payload too large");
      }

      if (_memoryStream.Length - frame.PayloadOffset < (long)frame.PayloadLength) {
        return false;
      }

      outFrame = frame;
      return true;
    }

    private static string OctetsToText(WebsocketFrame frame)
    {
      var bytes = UnmaskTextIfNeeded(frame);
      return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Consumes complete frames until a text message is finished, and returns null when the buffer
    /// runs out first. Ping, pong and close frames met on the way are handled in place; any other
    /// opcode, binary included, throws NotImplementedException.
    /// </summary>
    private string ReturnTextIfComplete()
    {
      while (true)
      {
        WebsocketFrame frame;
        if (!IsCompleteFrameAndPayloadReceived(out frame)) {
          return null;
        }

        // Any complete frame, pongs included, counts as activity for the send timeout.
        _lastPacketReceiveTime = DateTime.UtcNow;

        var payload = ReadPayload(frame);
        frame.Payload = new WebsocketPayload(payload);

        if (frame.Opcode == WebsocketOpcode.Text && frame.IsFin) {
          return OctetsToText(frame);
        }

        // A longer text comes as a first frame and continuation frames, the last one with FIN set.
        if (frame.Opcode == WebsocketOpcode.Text || frame.Opcode == WebsocketOpcode.Continuation) {
          if (frame.Opcode == WebsocketOpcode.Text) {
            // A new Text frame without FIN restarts the fragment buffer, dropping any unfinished
            // message.
            _textFragments = new MemoryStream();
          }
          var octets = UnmaskTextIfNeeded(frame);
          _textFragments.Write(octets, 0, octets.Length);
          if (frame.IsFin) {
            return Encoding.UTF8.GetString(_textFragments.ToArray());
          }
          continue;
        }

        HandleNonTextOpcode(frame);
      }
    }

    private byte[] ReadPayload(WebsocketFrame frame)
    {
      var endOfReceivedData = (int)frame.PayloadLength + frame.PayloadOffset;
      var payload = new byte[frame.PayloadLength];
      // Bytes after this frame, possibly the start of the next one, are kept as the new buffer.
      var rest = new byte[_memoryStream.Length - endOfReceivedData];

      _memoryStream.Seek(frame.PayloadOffset, SeekOrigin.Begin);
      _memoryStream.Read(payload, 0, payload.Length);
      _memoryStream.Read(rest, 0, rest.Length);

      _memoryStream = new MemoryStream();
      _memoryStream.Write(rest, 0, rest.Length);
      _memoryStream.Flush();

      return payload;
    }

    private void HandleNonTextOpcode(WebsocketFrame frame)
    {
      switch (frame.Opcode)
      {
        case WebsocketOpcode.Ping:
          HandlePing(frame);
          break;
        case WebsocketOpcode.Pong:
          HandlePong();
          break;
        case WebsocketOpcode.Close:
          HandleClose(frame);
          break;
        default:
          throw new NotImplementedException(String.Format("Can not handle opcode:{0}", frame.Opcode));
      }
    }

    public void SendMessage(string message)
    {
      // Activity is refreshed only while ReadMessage consumes frames, so a connection that is not
      // being read times out here after 15 seconds.
      if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
      {
        throw new IOException("Timed out");
      }

      _lastPacketSentTime = DateTime.UtcNow;

      if (Debug.Log.IsDumpEnabled)
      {
        Debug.Log.Dump("-> '"+message+"'");
      }

      var octets = Encoding.UTF8.GetBytes(message);
      WebsocketConnectionTransmit.SendWebsocketData(Stream, false, octets, _useMasking);
    }

    public string ReadMessage()
    {
      while (_running)
      {
        var message = ReturnTextIfComplete();
        if (message != null)
        {
          if (Debug.Log.IsDumpEnabled)
          {
            Debug.Log.Dump("<- '"+message+"'");
          }
          return message;
        }

        // Blocks on the stream for more bytes, then retries parsing with the enlarged buffer.
        var data = Stream.Read();
        _memoryStream.Write(data, 0, data.Length);
        _memoryStream.Flush();
      }

      return null;
    }

    public void Dispose()
    {
      SetStatus(WebsocketStatus.Closed);

      if (_updater != null) {
        _updater.Dispose();
      }

      _running = false;
      try
      {
        // Sends close code 1000; an IOException from a broken stream is ignored so that the stream
        // is still disposed.
        Close(1000);
      }
      catch (IOException) { }

      Stream.Dispose();
    }

    protected void StartLogic()
    {
      // Resetting both times starts the 15-second timeout from the finished handshake rather than
      // from construction.
      _lastPacketReceiveTime = DateTime.UtcNow;
      _lastPacketSentTime = DateTime.UtcNow;

      SetStatus(WebsocketStatus.Open);

      var logic = new WebsocketConnectionLogic(Stream, _useMasking);
      _updater = new WebsocketConnectionLogicUpdater(logic, _name);
      _updater.Run();
    }
  }
}
