/*
 * Starts named dedicated threads and returns a handle for joining them. A lock-protected counter
 * numbers each start for trace logging; it only counts up, so it reflects threads started, not
 * threads running.
 */
using System.Threading;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    public static class LongThread
    {
        private static int _threadCount;
        private static readonly object ThreadCountLocker = new object();

        public static LongThreadHandle Run(ThreadStart func, string name)
        {
            var threadCount = 0;
            lock (ThreadCountLocker)
            {
                threadCount = ++_threadCount;
            }

            if (Log.IsTraceEnabled)
            {
                Log.Trace($"Starting thread {name} (count #{threadCount})");
            }

            var thread = new System.Threading.Thread(func)
            {
                Name = name
            };

            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // func returns.
            thread.Start();

            if (Log.IsTraceEnabled)
            {
                Log.Trace($"Started thread {name} (count #{threadCount}, Id:{thread.ManagedThreadId})");
            }

            return new LongThreadHandle(thread);
        }
    }
}
