using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Utils.Threading
{
    /// <summary>
    /// Runs an asynchronous piece of work over and over, pausing the given period after each
    /// run, until <see cref="Stop"/> is called. A failing run is logged and the next one still starts.
    /// </summary>
    public class RepeatingTask
    {
        private static readonly ILog Log = LogProvider.For<RepeatingTask>();

        private readonly Func<CancellationToken, Task> _work;
        private readonly int _periodMs;
        private readonly object _lock = new object();
        private CancellationTokenSource _cancellation;
        private Task _loop;

        /// <summary>
        /// Creates a stopped worker.
        /// </summary>
        /// <param name="work">The work of one run; its token is cancelled by <see cref="Stop"/>.</param>
        /// <param name="periodMs">Pause in milliseconds after each run.</param>
        public RepeatingTask(Func<CancellationToken, Task> work, int periodMs)
        {
            _work = work;
            _periodMs = periodMs;
        }

        /// <summary>
        /// True from <see cref="Run"/> until <see cref="Stop"/>.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return _cancellation != null;
                }
            }
        }

        /// <summary>
        /// Starts the loop in the background; does nothing when it is already running.
        /// </summary>
        public void Run()
        {
            lock (_lock)
            {
                if (_cancellation != null)
                {
                    return;
                }
                _cancellation = new CancellationTokenSource();
                var token = _cancellation.Token;
                _loop = Task.Run(() => Loop(token));
            }
        }

        /// <summary>
        /// Cancels the loop and completes when the current run has ended.
        /// </summary>
        public async Task Stop()
        {
            CancellationTokenSource cancellation;
            Task loop;
            lock (_lock)
            {
                cancellation = _cancellation;
                loop = _loop;
                _cancellation = null;
                _loop = null;
            }
            if (cancellation == null)
            {
                return;
            }
            cancellation.Cancel();
            await loop.ConfigureAwait(false);
            cancellation.Dispose();
        }

        private async Task Loop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await _work(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Repeating task run failed");
                }
                await TaskTools.DelayCancellable(_periodMs, token).ConfigureAwait(false);
            }
        }
    }
}
