/*
 * Accepts a websocket on the server side over an already connected stream. Start blocks, feeding
 * stream reads to an HTTP request reader until it returns a complete upgrade request. It answers
 * with a 101 response carrying the accept hash and then starts the shared ping logic. Frames sent
 * from this side are never masked, because the base class is built with masking off.
 */
using System;
using System.Text;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Websocket;
using Shared.Websocket.Security;
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket.Server
{
  public class WebsocketServerConnection : WebsocketConnection, IDisposable
  {
    public WebsocketServerConnection(ICommunication stream, string name) : base(stream, false, name+" Server")
    {
    }

    public void Start()
    {
      SetStatus(WebsocketStatus.Open);

      var responseReader = new HttpRequestReader();

      HttpRequest request;
      do
      {
        var bytes = Stream.Read();
        request = responseReader.FeedData(bytes);
      } while (request == null);

      SendHandshakeResponse(request);

      StartLogic();
    }

    public HttpUri RequestUri { get; private set; }

    private void SendHandshakeResponse(HttpRequest request)
    {
      RequestUri = request.Path;
      // The accept value is the SHA-1 of the client's key joined with the fixed GUID, Base64
      // encoded, which the client recomputes to check the reply.
      var secret = request.Headers.GetString("Sec-WebSocket-Key") + WebsocketClientConnection.ServerGuid;
      var result = Convert.ToBase64String(Sha1Digest.ComputeHash(Encoding.UTF8.GetBytes(secret)));

      var header = new HttpHeaderDictionary();
      header.Add("Connection", "Upgrade");
      header.Add("Upgrade", "websocket");
      header.Add("Sec-WebSocket-Accept", result);

      var response = new HttpResponse(header, new HttpResponseCode(101), "Switching Protocols", "");

      HttpResponseWriter.WriteResponse(Stream, response);
    }
  }
}
