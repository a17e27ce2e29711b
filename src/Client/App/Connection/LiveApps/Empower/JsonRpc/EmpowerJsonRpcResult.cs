/*
 * Holds the outcome of a JSON-RPC call as either a result or an error. Which one it is depends on
 * the private constructor that ran, and _success records it. Only the static factories create
 * instances, and GetResultObject yields the object sent back.
 */
using Shared.Communication.JsonRpc.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public class EmpowerJsonRpcResult
    {
        private readonly JsonRpcResult _jsonResult;
        private readonly JsonRpcRequestError _jsonError;
        private readonly bool _success;

        private EmpowerJsonRpcResult(JsonRpcResult jsonResult)
        {
            _success = true;
            _jsonResult = jsonResult;
        }

        /// <summary>
        /// Success yields the inner result value rather than the JsonRpcResult wrapper, so
        /// CreateResult(true) gives true. Failure yields the whole error object with its code and
        /// message.
        /// </summary>
        public object GetResultObject() => _success ? _jsonResult.result : (object)_jsonError;

        private EmpowerJsonRpcResult(JsonRpcRequestError error)
        {
            _success = false;
            _jsonError = error;
        }

        public static EmpowerJsonRpcResult CreateResult(object result)
        {
            return new EmpowerJsonRpcResult(new JsonRpcResult
            {
                result = result
            });
        }

        public static EmpowerJsonRpcResult CreateError(int code, string error)
        {
            return new EmpowerJsonRpcResult(new JsonRpcRequestError
            {
                code = code,
                message = error
            });
        }

        /// <summary>
        /// Always uses code -10; only the message varies by caller.
        /// </summary>
        public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string error)
        {
            return new EmpowerJsonRpcResult(new JsonRpcRequestError
            {
                code = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode,
                message = error
            });
        }
    }
}
