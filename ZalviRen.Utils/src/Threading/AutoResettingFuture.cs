using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Utils.Threading
{
    /// <summary>
    /// A future that resets after every signal: each <see cref="ExpectEvent"/> waits for the next
    /// <see cref="SignalEvent"/> or <see cref="SignalException"/>. A signal with no one waiting is
    /// dropped, so the wait must be started before the event can arrive.
    /// </summary>
    /// <typeparam name="T">Type of the value handed to the waiters.</typeparam>
    public class AutoResettingFuture<T>
    {
        private readonly object _lock = new object();
        private TaskCompletionSource<T> _pending;

        /// <summary>
        /// Waits for the next signal. All waits started before one signal are released by it.
        /// </summary>
        /// <param name="ct">Cancels this wait; the task then ends as cancelled
        /// (awaiting it throws <see cref="TaskCanceledException"/>).</param>
        public Task<T> ExpectEvent(CancellationToken ct = default(CancellationToken))
        {
            TaskCompletionSource<T> pending;
            lock (_lock)
            {
                if (_pending == null)
                {
                    _pending = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                pending = _pending;
            }

            if (!ct.CanBeCanceled)
            {
                return pending.Task;
            }

            var waiter = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = ct.Register(() => waiter.TrySetCanceled(ct));
            pending.Task.ContinueWith(t =>
            {
                registration.Dispose();
                if (t.IsFaulted)
                {
                    waiter.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    waiter.TrySetCanceled();
                }
                else
                {
                    waiter.TrySetResult(t.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return waiter.Task;
        }

        /// <summary>
        /// Completes the current waits with <paramref name="value"/> and resets.
        /// </summary>
        public void SignalEvent(T value)
        {
            var pending = TakePending();
            if (pending != null)
            {
                pending.TrySetResult(value);
            }
        }

        /// <summary>
        /// Fails the current waits with <paramref name="exception"/> and resets.
        /// </summary>
        public void SignalException(Exception exception)
        {
            var pending = TakePending();
            if (pending != null)
            {
                pending.TrySetException(exception);
            }
        }

        private TaskCompletionSource<T> TakePending()
        {
            lock (_lock)
            {
                var pending = _pending;
                _pending = null;
                return pending;
            }
        }
    }
}
