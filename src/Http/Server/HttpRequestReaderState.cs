/*
 * Request-reader states: header (0) or payload (1); it has no chunked state, unlike
 * HttpReaderState.
 */
namespace Shared.Http.Server
{
    public enum HttpRequestReaderState { WaitingForHeader = 0, WaitingForPayload = 1 };
}
