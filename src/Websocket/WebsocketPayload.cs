/*
 * Wraps payload bytes; the string constructor UTF-8 encodes its argument and treats null as empty.
 */
using System.Text;

namespace Shared.Websocket
{
  public class WebsocketPayload
  {
    readonly byte[] _data;

    public WebsocketPayload(byte[] data)
    {
      _data = data;
    }

    public WebsocketPayload(string data) : this(Encoding.UTF8.GetBytes(data ?? string.Empty))
    {
    }

    public byte[] Data => _data;
  }
}
