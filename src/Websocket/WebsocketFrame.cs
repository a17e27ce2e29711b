/*
 * Holds one frame's header fields and payload, filled either by the parser from received bytes or
 * by the constructor for sending. The derived flags classify the opcode and the frame's place in a
 * fragmented message.
 */
namespace Shared.Websocket
{
  public class WebsocketFrame
  {
    public bool IsFin { get; set; }
    public bool IsMasked { get; set; }
    public bool IsRsv1 { get; set; }
    public bool IsRsv2 { get; set; }
    public bool IsRsv3 { get; set; }
    public bool IsControlFrame => this.Opcode.IsControl();
    public bool IsDataFrame => this.Opcode.IsData();
    public bool IsBinaryData => this.Opcode == WebsocketOpcode.Binary;
    public bool IsTextData => this.Opcode == WebsocketOpcode.Text;
    /// <summary>
    /// A first fragment is a non-continuation frame without FIN, a middle one is a continuation
    /// without FIN, and a last one is a continuation with FIN.
    /// </summary>
    public bool IsFragment => this.Opcode == WebsocketOpcode.Continuation && !this.IsFin;
    public bool IsFirstFragment => this.Opcode != WebsocketOpcode.Continuation && !this.IsFin;
    public bool IsLastFragment => this.Opcode == WebsocketOpcode.Continuation && this.IsFin;
    public byte[] MaskingKey { get; set; }
    public WebsocketOpcode Opcode { get; set; }
    public WebsocketPayload Payload { get; set; }
    public ulong PayloadLength { get; set; }
    public int PayloadLengthHeaderExtraOctetCount { get; set; }
    /// <summary>
    /// ExtraHeaderOctetSize counts the extended length and mask octets together, and PayloadOffset
    /// is 2 plus those, where the payload starts.
    /// </summary>
    public int ExtraHeaderOctetSize { get; set; }
    public int PayloadOffset { get; set; }
  }

  public static class WebsocketFrameConstructor
  {
    public static WebsocketFrame ConstructFrame(WebsocketOpcode opcode, byte[] octets, bool isFinalSegment, bool masked)
    {
      var frame = new WebsocketFrame
                  {
                    Opcode = opcode,
                    IsFin = isFinalSegment,
                    Payload = new WebsocketPayload(octets),
                    IsMasked = masked,
                    MaskingKey = WebsocketHelper.CreateMaskingKey()
                  };
      return frame;
    }
  }
}
