/*
 * Reader states fixed at 0 to 2: waiting for the header, the payload, or a chunked size.
 */
namespace Shared.Http
{
    public enum HttpReaderState { WaitingForHeader = 0, WaitingForPayload = 1, WaitingForChunkedSize = 2 };
}
