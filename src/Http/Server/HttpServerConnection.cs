using System;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
	/// <summary>
	/// Serves requests on one connection strictly in order until a read or parse fails or Dispose
	/// clears the running flag.
	/// </summary>
	public class HttpServerConnection : IDisposable
	{
		private readonly HttpRequestReader _reader;
		private readonly IHttpExecutor _executor;
	    private readonly ICommunication _stream;
		private bool _running = true;

	    public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
		{
			_reader = new HttpRequestReader();
			_executor = executor;
			_stream = communication;
		}

		public void Dispose()
		{
			// Only clears the flag. The loop notices after its current Read returns, and Process
			// then disposes the stream.
			_running = false;
		}

		public void Process()
		{
			try
			{
				while (_running)
				{
					// read the next block of data
					byte[] buffer = _stream.Read(15);

					// feed it.
					HttpRequest request = _reader.FeedData(buffer);
					
					// if we got a request we try to handle it, and then any further request already buffered.
					while (request != null)
					{
					    HttpResponse response;
					    try
					    {
					        response = _executor.Execute(request);
					    }
					    catch (Exception ex)
					    {
					        // An executor exception becomes a 500 whose body is the full exception
					        // text, so the connection keeps serving.
					        var message = ex.ToString();
					        var headers = new HttpHeaderDictionary();
					        headers.Add("Content-Type", "text");
					        response = new HttpResponse(headers, new HttpResponseCode(500), "Error", message, "");
					    }
					    HttpResponseWriter.WriteResponse(_stream, response);
					    // An empty feed re-checks bytes already buffered, so pipelined requests
					    // are answered without waiting for another read.
					    request = _reader.FeedData(new byte[0]);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, including a malformed request thrown by the reader, ends the
				// connection; only the message is logged.
				Shared.Debug.Log.Debug("HTTP Server connection has died. " + ex.Message);
			}

			// make sure the socket has been cleaned up.
			_stream.Dispose();
		}
	}
}
