/*
 * Holds a parsed HTTP response: headers, status code, reason text, body and protocol version. The
 * four-argument constructor fixes the version to HTTP/1.1, and ToString leaves the version out.
 */
using Shared.Http.Header;
using System;

namespace Shared.Http
{
    public class HttpResponse
    {
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body, string version)
        {
            this.Code = code;
            // Stores a new dictionary built from the one passed in, not the passed reference
            // itself.
            this.Headers = new HttpHeaderDictionary(headers);
            this.CodeText = codeText;
            this.Body = body;
            this.Version = version;
        }

        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body) :
            this(headers, code, codeText, body, "HTTP/1.1")
        {
        }

        public string Version { get; private set; }

        public HttpHeaderDictionary Headers { get; private set; }

        public HttpResponseCode Code { get; private set; }

        public string CodeText { get; private set; }

        public string Body { get; private set; }

        public override string ToString()
        {
            return $"[{nameof(HttpResponse)}: Headers={Headers}, Code={Code}, CodeText={CodeText}, Payload={Body}]";
        }
    }
}
