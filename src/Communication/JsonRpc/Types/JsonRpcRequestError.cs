namespace Shared.Communication.JsonRpc.Types
{
    /// <summary>
    /// Returned by a handler to answer the request with a JSON-RPC error object instead of a result.
    /// </summary>
    public class JsonRpcRequestError
    {
        public int code;
        public string message;
    }
}
