/*
 * Classifies opcodes by numeric range: 8 to 15 are control opcodes and 1 to 7 are data opcodes, so
 * 0 is neither.
 */
namespace Shared.Websocket
{
  public static class WebSocketOpcodeExtensions
  {
    public static bool IsControl(this WebsocketOpcode opcode)
    {
      var opc = (byte)opcode;
      return opc >= 8 && opc <= 15;
    }

    public static bool IsData(this WebsocketOpcode opcode)
    {
      var opc = (byte)opcode;
      return opc >= 1 && opc <= 7;
    }
  }
}
