/*
 * Wraps a started thread so callers can wait for it to finish.
 */
using Shared.Debug;

namespace Shared.Utility.Thread
{
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;
        
        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        public void Wait()
        {
            Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} ...");
            // Join has no timeout, so Wait blocks until the thread's function returns.
            _thread.Join();
            Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} DONE...");
        }
    }
}
