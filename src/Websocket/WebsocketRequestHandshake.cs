/*
 * Writes the client's HTTP GET upgrade request for a URI, taking the host from its authority and
 * sending version 13. A fresh random key is returned through key so the server's accept value can
 * be checked, and Accept is added only when given.
 */
using System;
using Shared.Http.Header;

namespace Shared.Websocket
{
  public static class WebsocketRequestHandshake
  {
    public static string GenerateWebsocketRequestHandshake(Uri url, string acceptHeader, out string key)
    {
      var headers = new HttpHeaderDictionary();
      headers.Add("Upgrade", "websocket");
      headers.Add("Host", url.Authority);
      headers.Add("Connection", "Upgrade");
      headers.Add("Sec-WebSocket-Version", "13");

      key = WebsocketHelper.CreateClientKey();
      headers.Add("Sec-WebSocket-Key", key);

      if (acceptHeader != null)
      {
        headers.Add("Accept", acceptHeader);
      }

      return HttpRequestHeader.Write(HttpMethod.Get, new HttpUri(url.PathAndQuery), headers);
    }
  }
}
