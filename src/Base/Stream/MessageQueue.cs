/*
 * Concurrent queue whose Dequeue blocks while it is empty: Enqueue adds an item and signals an
 * auto-reset event that wakes one waiting Dequeue. Release signals without adding anything, so a
 * blocked Dequeue returns default(T) if the queue is still empty. Dispose releases a waiter before
 * disposing the event.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Shared.Base.Stream
{
    public class MessageQueue<T> : IDisposable
    {
        public int Count => _queue.Count;
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly AutoResetEvent _takeEvent = new AutoResetEvent(false);

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            _takeEvent.Set();
        }

        public T Dequeue()
        {
            if (_queue.IsEmpty)
            {
                _takeEvent.WaitOne();
            }

            _queue.TryDequeue(out var item);

            return item;
        }

        public void Dispose()
        {
            Release();
            _takeEvent.Dispose();
        }

        public void Release()
        {
            _takeEvent.Set();
        }
    }
}
