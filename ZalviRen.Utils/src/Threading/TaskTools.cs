using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Utils.Threading
{
    /// <summary>
    /// Small helpers for tasks.
    /// </summary>
    public static class TaskTools
    {
        private static readonly ILog Log = LogProvider.GetLogger(typeof(TaskTools));

        /// <summary>
        /// A task that has already completed; the "do nothing" callback.
        /// </summary>
        public static Task NoOp()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets <paramref name="task"/> run on without waiting for it. A failure is logged
        /// instead of going unobserved.
        /// </summary>
        public static void DontBlock(Task task)
        {
            if (task == null)
            {
                return;
            }
            task.ContinueWith(t => Log.Error(t.Exception.GetBaseException(), "Background task failed"),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// Waits <paramref name="millisecondsDelay"/> ms, ending early and quietly (without throwing)
        /// when <paramref name="cancellationToken"/> is cancelled.
        /// </summary>
        public static async Task DelayCancellable(int millisecondsDelay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(millisecondsDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
