/*
 * Base for work done over a BLE connection to one access point, identified by AccessPointId.
 * Subclasses and the error handlers share _completionFuture: WaitToComplete awaits it, Fail
 * signals false after running the failure action, and RunGeneralException can pass an exception
 * into it. The failure action receives true for cancellation or Fail, and false for an unexpected
 * exception.
 */
using ZalviRen.Utils.Logging;
using System;
using System.Threading.Tasks;
using ZalviRen.Utils.Threading;
using System.Threading;

namespace ZalviRen.Redbox.Application
{
    public abstract class BleConnectedTask
    {
        protected const int _runDelay = 250;

        protected AutoResettingFuture<bool> _completionFuture;


        protected Func<bool, Task> _failureAction;

        private readonly static ILog Log = LogProvider.For<BleConnectedTask>();

        public Guid AccessPointId { get; private set; }

        public bool DisconnectWhenComplete { get; set; } = true;

        protected BleConnectedTask(Guid accessPointId, Func<bool, Task> failureAction)
        {
            _completionFuture = new AutoResettingFuture<bool>();

            AccessPointId = accessPointId;
            _failureAction = failureAction;
        }

        public async Task WaitToComplete()
        {
            // Waits with no cancellation token, so it returns only once something signals the
            // future or passes it an exception.
            await _completionFuture.ExpectEvent(default(CancellationToken)).ConfigureAwait(false);
        }

        public async Task RunCanceledException()
        {
            Log.Info($"{DateTime.Now}:  BLE delegate task cancelled:");
            await _failureAction.Invoke(true).ConfigureAwait(false);
        }

        public async Task RunGeneralException(bool clientIsNull, bool passExceptionsForward, Exception e)
        {
            AppAnalytics.TrackException(e, "Unknown error");

            Log.Info($"{DateTime.Now}:  BLE delegate task ran into an uncaught exception:");
            Log.Error(e.ToString());

            if (!clientIsNull)
            {
                Log.Info($"{DateTime.Now}:  Handling exception with failure delegate...");
                // Runs only when a client exists. The future is signalled here only when
                // passExceptionsForward is true; otherwise waiters keep waiting.
                await _failureAction.Invoke(false).ConfigureAwait(false);
            }

            if (passExceptionsForward)
            {
                _completionFuture.SignalException(e);
            }

            Log.Info($"{DateTime.Now}:  Resuming routing even though you clearly have a bug...");
        }

        public async Task Fail()
        {
            // The failure action is awaited before the signal, so WaitToComplete resumes only
            // after it finishes.
            await _failureAction.Invoke(true).ConfigureAwait(false);
            _completionFuture.SignalEvent(false);
        }
    }
}
