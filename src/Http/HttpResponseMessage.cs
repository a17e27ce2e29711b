/*
 * Wraps a response reason text that is passed into exceptions built from status codes.
 */
namespace Shared.Http
{
    public class HttpResponseMessage
    {
        public HttpResponseMessage(string message)
        {
            Message = message;
        }
        public string Message { get; private set; }
    }
}
