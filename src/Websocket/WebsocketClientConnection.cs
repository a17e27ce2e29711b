/*
 * Runs the client side of the opening handshake over an already connected stream. ConnectWebsocket
 * sends a GET upgrade request with a random key and reads one chunk of reply. Upgrade checks that
 * reply before starting the ping logic. Frames from this side are masked, because the base class
 * is built with masking on.
 */
using System;
using System.IO;
using System.Text;
using Shared.Http;
using Shared.Websocket.Security;

namespace Shared.Websocket
{
  public class WebsocketClientConnection : WebsocketConnection
  {
    public const string ServerGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public WebsocketClientConnection(Shared.Base.Stream.Interfaces.ICommunication stream, string name)
      : base(stream, true, name)
    {
    }

    public void ConnectWebsocket(Uri uri, string acceptHeader = null)
    {
      SetStatus(WebsocketStatus.Connecting);

      string secretKey;
      var handshakeRequest = WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(uri, acceptHeader, out secretKey);

      var requestBytes = Encoding.UTF8.GetBytes(handshakeRequest);
      Stream.Send(requestBytes);

      // The whole handshake response must arrive in this single Read; if only part of it arrives,
      // FeedData returns null and Upgrade throws an IOException.
      var handshakeResponse = Stream.Read();
      Upgrade(handshakeResponse, secretKey);
    }

    private void Upgrade(byte[] handshakeResponse, string secretKey)
    {
      var responseReader = new HttpResponseReader();
      var response = responseReader.FeedData(handshakeResponse);

      if (response == null) { 
        throw new IOException("Incomplete response"); 
      }

      // Any non-success status is turned into an exception carrying the status text, headers and
      // body.
      if (!response.Code.IsSuccess)
      {
        throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body);
      }

      var receivedWebsocketKeyResponse = response.Headers.GetString("Sec-WebSocket-Accept");
      // The server must answer with Base64(SHA-1(key + ServerGuid)); any other value, or a missing
      // header, aborts with an IOException.
      var expectedWebsocketKeyResponse = Convert.ToBase64String(Sha1Digest.ComputeHash(Encoding.UTF8.GetBytes(secretKey + ServerGuid)));
      if (receivedWebsocketKeyResponse != expectedWebsocketKeyResponse) {
        throw new IOException("Websocket handshake error");
      }

      Shared.Debug.Log.Debug("Handshake successful!");

      StartLogic();
    }
  }
}
