/*
 * Sends one HTTP request over a shared stream and reads the reply, one exchange at a time. Request
 * writes the whole request through the writer. ReadResponse then feeds raw chunks from the same
 * stream into the response reader until the reader yields a complete response. A non-success
 * status is turned into an exception rather than returned to the caller.
 */
using System;
using Shared.Http.Header;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Http
{
    public class HttpConnection : IDisposable
    {
        private readonly ICommunication _stream;
        private readonly HttpRequestWriter _writer;
        private readonly HttpResponseReader _responseReader = new HttpResponseReader();
        /// <summary>
        /// Guards the write-then-read pair so that two threads cannot interleave their requests on
        /// the one stream and take each other's responses.
        /// </summary>
        private readonly object _requestLock = new object();

        public HttpConnection(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _writer = new HttpRequestWriter(communication, hostname);
            this.Hostname = hostname;
        }

        public void Dispose()
        {
            this._stream.Dispose();
        }

        public HttpHostname Hostname { get; private set; }

        private HttpResponse ReadResponse(int extraTimeout = 0)
        {
            _responseReader.CleanUp();
            var waiting = true;
            HttpResponse resp = null;
            // The loop ends only when FeedData yields a response or when Read throws.
            while (waiting)
            {
                var buffer = _stream.Read(extraTimeout);
                resp = _responseReader.FeedData(buffer);
                if (resp != null)
                {
                    waiting = false;
                }
            }

            // Example: a 204 returns the response, while a 404 throws the exception that
            // ToException builds from the reason text, headers and body.
            if (!resp.Code.IsSuccess)
            {
                throw resp.Code.ToException(new HttpResponseMessage(resp.CodeText), resp.Headers, resp.Body);
            }

            return resp;
        }

        public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            lock (_requestLock)
            {
                if (Shared.Debug.Log.IsDebugEnabled)
                {
                    Shared.Debug.Log.Debug(string.Format("[Request: method {0}, uri {1}, mimeType {2}]", method, uri, mimeType));
                }
                this._writer.WriteBinary(method, uri, mimeType, data, dictionary);
                return ReadResponse(extraTimeout);
            }
        }
    }
}
