/*
 * Builds a full HTTP request as one byte array and sends it with a single Send call. WriteText
 * UTF-8 encodes the text and passes the bytes to WriteBinary. WriteBinary adds the length, type
 * and keep-alive headers. HeaderToOctets then adds Host and renders the header text as UTF-8
 * bytes.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpRequestWriter
    {
        private readonly HttpHostname _hostname;
        private readonly ICommunication _stream;

        public HttpRequestWriter(ICommunication communication, HttpHostname hostname)
        {
            this._stream = communication;
            this._hostname = hostname;
        }

        public void WriteText(HttpMethod method, HttpUri uri, HttpMimeType mimeType, string text, HttpHeaderDictionary dictionary)
        {
            var octets = System.Text.Encoding.UTF8.GetBytes(text);
            WriteBinary(method, uri, mimeType, octets, dictionary);
        }

        public void WriteBinary(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] payloadData, HttpHeaderDictionary dictionary)
        {
            var headers = new HttpHeaderDictionary(dictionary);
            // Content-Length counts payload bytes, not characters: a three-character text that
            // contains one two-byte UTF-8 letter gives 4.
            headers.Add("Content-Length", payloadData.Length);
            headers.Add("Content-Type", mimeType.Mime);
            headers.Add("Connection", "keep-alive");
            var header = HeaderToOctets(method, uri, headers);
            // The header bytes come first and the payload follows: a 120-byte header and a 30-byte
            // payload make a 150-byte buffer, with the payload starting at offset 120.
            var requestContent = new byte[header.Length + payloadData.Length];
            Array.Copy(header, requestContent, header.Length);
            Array.Copy(payloadData, 0, requestContent, header.Length, payloadData.Length);
            this._stream.Send(requestContent);
        }

        private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
        {
            var headers = new HttpHeaderDictionary(dictionary);
            headers.Add("Host", this._hostname.HostName);
            var text = HttpRequestHeader.Write(method, uri, headers);
            return System.Text.Encoding.UTF8.GetBytes(text);
        }
    }
}
