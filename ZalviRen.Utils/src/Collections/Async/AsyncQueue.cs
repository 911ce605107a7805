using System;
using System.Collections.Generic;
using ZalviRen.Utils.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Utils.Collections.Async
{
    /// <summary>
    /// Give you a simple wrapper around a thread-safe queue, with the ability to safely await new objects
    /// without catching the thread.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class AsyncQueue<T>
    {
        readonly Queue<T> _items = new Queue<T>();
        readonly Queue<AutoResettingFuture<T>> _waiting = new Queue<AutoResettingFuture<T>>();
        CancellationTokenSource _token = new CancellationTokenSource();

        /// <summary>
        /// Enqueue the specified item, and trigger the next waiting thread if there is one
        /// </summary>
        /// <param name="item">Item.</param>
        public void Enqueue(T item)
        {
            AutoResettingFuture<T> waiting = null;
            // Both queues are guarded by this one lock, so an item is either handed to a waiter or
            // stored, never both.
            lock (_items)
            {
                // A waiter only exists when no items are queued, so handing the item straight to
                // it keeps order.
                if (_waiting.Count > 0)
                {
                    waiting = _waiting.Dequeue();
                }
                else
                {
                    _items.Enqueue(item);
                }
            }
            // The waiter is signalled outside the lock so its continuation cannot run while the
            // lock is held.
            if (waiting != null)
            {
                waiting.SignalEvent(item);
            }
        }

        /// <summary>
        /// Immediately dequeue an item if there is one, 
        /// otherwise safely await the next available item to be returned
        /// </summary>
        /// <returns>The async.</returns>
        public Task<T> DequeueAsync(CancellationToken token = default(CancellationToken))
        {
            lock (_items)
            {
                // if we have an item immediately dequeue it
                if (_items.Count > 0)
                    return Task.FromResult(_items.Dequeue());

                // Registering the waiter under the same lock as Enqueue means an item arriving now
                // cannot be missed.
                var future = new AutoResettingFuture<T>();
                _waiting.Enqueue(future);

                // Linking to the queue-wide source lets Clear cancel this wait as well as the
                // caller's token.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(token, _token.Token);
                cts.Token.Register(() => RemoveWaiter(future));
                var task = future.ExpectEvent(cts.Token);
                task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
                return task;
            }
        }

        private void RemoveWaiter(AutoResettingFuture<T> future)
        {
            lock (_items)
            {
                for (int i = _waiting.Count; i > 0; i--)
                {
                    var w = _waiting.Dequeue();
                    if (w != future)
                        _waiting.Enqueue(w);
                }
            }
        }

        /// <summary>
        /// Peek this instance
        /// </summary>
        public T Peek()
        {
            lock (_items)
            {
                // An empty queue gives default(T), which cannot be told apart from a stored
                // default value.
                if (_items.Count == 0)
                    return default(T);

                return _items.Peek();
            }
        }

        /// <summary>
        /// Clear this instance
        /// </summary>
        public void Clear()
        {
            lock (_items)
            {
                // cancel all of our waiting tasks
                _token.Cancel();

                while (_waiting.Count > 0)
                    _waiting.Dequeue();

                // clear all of our queued items
                while (_items.Count > 0)
                {
                    _items.Dequeue();
                }

                // A fresh source is needed because a cancelled one stays cancelled; later waits
                // would otherwise end at once.
                _token = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Determines whether this instance is empty.
        /// </summary>
        /// <returns><c>true</c> if this instance is empty; otherwise, <c>false</c>.</returns>
        public bool IsEmpty()
        {
            lock (_items)
            {
                return _items.Count == 0;
            }
        }
    }
}
