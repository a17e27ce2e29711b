/*
 * Plain holders for an RPC error, result and notification, each with a bracketed ToString for
 * logs; for example, an RpcError with no Id, code 5 and message "x" prints [RpcError: :5:x].
 */
using Shared.Utility.Json;

namespace Shared.Communication.Rpc
{
    public class RpcError
    {
        public int? Id { get; set; }
        public long Code { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"[RpcError: {Id}:{Code}:{Message}]";
        }
    }

    public class RpcResult
    {
        public object Result;
        public int Id;

        public override string ToString()
        {
            return $"[Result:{Id} {Result}]";
        }
    }

    public class RpcNotification
    {
        public string Method;

        public object Parameters;

        public override string ToString()
        {
            return $"[Notification:{Method}:{Parameters}]";
        }
    }
}
