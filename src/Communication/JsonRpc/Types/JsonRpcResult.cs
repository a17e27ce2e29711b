namespace Shared.Communication.JsonRpc.Types
{
    /// <summary>
    /// A handler result; the lowercase name is the JSON-RPC wire name.
    /// </summary>
    public class JsonRpcResult
    {
        public object result;
    }
}
