using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Utils.Threading
{
    /// <summary>
    /// One <see cref="AutoResettingFuture{T}"/> per key: a wait for a key is released only by a
    /// signal for the same key (for example a device address or a characteristic UUID).
    /// </summary>
    public class ParametrizedEventFuture<TKey, TValue>
    {
        private readonly Dictionary<TKey, AutoResettingFuture<TValue>> _futures = new Dictionary<TKey, AutoResettingFuture<TValue>>();

        /// <summary>
        /// Waits for the next signal for <paramref name="key"/>.
        /// </summary>
        public Task<TValue> ExpectEvent(TKey key, CancellationToken ct = default(CancellationToken))
        {
            return GetFuture(key).ExpectEvent(ct);
        }

        /// <summary>
        /// Releases the waits for <paramref name="key"/> with <paramref name="value"/>.
        /// </summary>
        public void SignalEvent(TKey key, TValue value)
        {
            GetFuture(key).SignalEvent(value);
        }

        private AutoResettingFuture<TValue> GetFuture(TKey key)
        {
            lock (_futures)
            {
                AutoResettingFuture<TValue> future;
                if (!_futures.TryGetValue(key, out future))
                {
                    future = new AutoResettingFuture<TValue>();
                    _futures.Add(key, future);
                }
                return future;
            }
        }
    }
}
