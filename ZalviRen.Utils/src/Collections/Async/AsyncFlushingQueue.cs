/*
 * Hands queued items to a consumer in batches. Flush drains every queued item into one list, or,
 * when none are queued, stores a future that the next Enqueue completes with a one-item list
 * instead of queuing it. Both methods lock the queue, which also guards the pending future.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Utils.Collections.Async
{
    public class AsyncFlushingQueue<T>
    {
        readonly Queue<T> _items = new Queue<T>();
        AutoResettingFuture<List<T>> _promise = null;

        public void Enqueue(T item)
        {
            lock (_items)
            {
                if (_promise != null)
                {
                    _promise.SignalEvent(new List<T>()
                    {
                        item
                    });

                    _promise = null;
                }
                else
                {
                    _items.Enqueue(item);
                }
            }
        }

        public Task<List<T>> Flush(CancellationToken ct = default(CancellationToken))
        {
            lock (_items)
            {
                var list = new List<T>();

                while (_items.Count > 0)
                {
                    list.Add(_items.Dequeue());
                }

                if (list.Count > 0)
                {
                    // A task that is already complete lets callers await the drained items without
                    // waiting.
                    var tmp = new TaskCompletionSource<List<T>>();

                    tmp.SetResult(list);

                    return tmp.Task;
                }

                var promise = _promise = new AutoResettingFuture<List<T>>();
                // The future is cleared only while the field still holds it, so a cancellation
                // cannot drop a future stored by a later Flush.
                ct.Register(() => { lock (_items) { if (_promise == promise) _promise = null; } });

                return promise.ExpectEvent(ct);
            }
        }
    }
}
