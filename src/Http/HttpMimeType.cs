/*
 * Wraps a MIME type string that is sent as Content-Type and shown bracketed in logs.
 */
namespace Shared.Http
{
    public class HttpMimeType
    {
        public HttpMimeType(string mimeType)
        {
            this.Mime = mimeType;
        }

        public string Mime { get; private set; }

        public override string ToString()
        {
            return "[Mime: " + this.Mime + "]";
        }
    }
}
