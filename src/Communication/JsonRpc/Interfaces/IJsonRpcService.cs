namespace Shared.Communication.JsonRpc.Interfaces
{
    /// <summary>
    /// Interface representing the service connected to the json rpc communication. This is the service methods
    /// called when the client is calling a method.
    /// </summary>
    public interface IJsonRpcService
    {
        /// <summary>
        /// Callback for JSON-RPC error responses. The name is lowercase to match the wire method
        /// name.
        /// </summary>
        void on_error(long code, string message);
    }
}
