/*
 * Represents an outgoing RPC call whose reply is delivered later through a TaskCompletionSource.
 * The non-generic base lets a caller hold pending requests of mixed result types. Such a request
 * is completed by converting the raw reply into T.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc
{
    public abstract class RpcRequestBase
    {
        public string Method;
        public int Id;
        public object Parameters;

        public abstract bool TrySetResult(object result);
        public abstract bool TrySetException(Exception e);
        public abstract Type GetResultType();
    }

    public class RpcRequest<T> : RpcRequestBase
    {
        public T Result { get; set; }

        public TaskCompletionSource<T> TaskCompletion { get; set; }

        public override bool TrySetResult(object result)
        {
            if (TaskCompletion == null)
            {
                // Without a waiting task there is nobody to notify, so the reply counts as
                // delivered.
                return true;
            }

            var success = false;
            try
            {
                // For instance, with T as int and a bool reply, the cast throws
                // InvalidCastException, which faults the task and makes the method return false.
                if (result == null || result is bool || result is string || typeof(T) == typeof(object[]))
                {
                    // do a cast for objects that doesn't have internal members
                    Result = (T) result;
                }
                else
                {
                    // otherwise, attempt to de-serialize object and fields using JSON Serializer
                    Result = Serializer.ToObject<T>(result.ToString());
                }

                success = true;
            }
            catch (Exception e)
            {
                Log.Debug("Can not set result for task. " + e.Message);
                TaskCompletion.TrySetException(e);
            }

            // Returns false when conversion failed or when the task was already completed, for
            // example by an earlier reply or exception.
            return success && TaskCompletion.TrySetResult(Result);
        }

        public override bool TrySetException(Exception e)
        {
            if (TaskCompletion == null)
            {
                return true;
            }

            Log.Trace($"TrySetException for request {e}");
            return TaskCompletion.TrySetException(e);
        }

        public override Type GetResultType()
        {
            return typeof(T);
        }
    }
}
