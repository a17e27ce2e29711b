/*
 * Collects the result of one asynchronous control channel request and lets another thread wait for
 * it. The callback from CreateRequest stores the result and signals an AutoResetEvent. The caller
 * blocks in WaitForResult or polls ResultCollected, then calls GetResult, which clears the slot
 * and rethrows any stored exception.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler<T> : IControlChannelRequestHandler<T>
    {
        private readonly object _requestLock = new object();
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);
        private AsyncRequestResult<T> _result;

        public Action<AsyncRequestResult<T>> CreateRequest()
        {
            return (CollectResult);
        }

        private void CollectResult(AsyncRequestResult<T> requestResult)
        {
            lock (_requestLock)
            {
                Log.Debug($"Collected result '{requestResult.Result}' with exception '{requestResult.Exception}'");
                _result = new AsyncRequestResult<T>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Call only after a result has been collected, since the stored result is dereferenced.
        /// </summary>
        public T GetResult()
        {
            lock (_requestLock)
            {
                var result = _result;
                _result = null;
                // Clearing and resetting readies the handler for a following result. An
                // AutoResetEvent already resets after releasing a waiter, and this reset also
                // covers a result that was read without waiting.
                _waitForResult.Reset();
                if (result.Exception != null)
                    throw result.Exception;
                return result.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }

        public void WaitForResult()
        {
            // Waits outside the lock, so CollectResult can still take the lock and signal while a
            // caller is blocked here.
            _waitForResult.WaitOne();
        }
    }
}
