using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Utils.Collections.Async;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Tests.Utils
{
    public class ThreadingTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public async Task AutoResettingFuture_EachWaitTakesTheNextSignal()
        {
            var future = new AutoResettingFuture<int>();

            // A signal with no one waiting is dropped.
            future.SignalEvent(1);
            var first = future.ExpectEvent();
            Assert.False(first.IsCompleted);

            future.SignalEvent(2);
            Assert.Equal(2, await first.WaitAsync(Timeout));

            var second = future.ExpectEvent();
            Assert.False(second.IsCompleted);
            future.SignalEvent(3);
            Assert.Equal(3, await second.WaitAsync(Timeout));
        }

        [Fact]
        public async Task AutoResettingFuture_FailsOrCancelsTheWait()
        {
            var future = new AutoResettingFuture<bool>();
            var failing = future.ExpectEvent();
            future.SignalException(new InvalidOperationException("boom"));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => failing.WaitAsync(Timeout));
            Assert.Equal("boom", error.Message);

            using (var cts = new CancellationTokenSource())
            {
                var cancelled = future.ExpectEvent(cts.Token);
                cts.Cancel();
                await Assert.ThrowsAsync<TaskCanceledException>(() => cancelled.WaitAsync(Timeout));
            }

            // The future still works after a failure and a cancelled wait.
            var next = future.ExpectEvent(new CancellationTokenSource(Timeout).Token);
            future.SignalEvent(true);
            Assert.True(await next);
        }

        [Fact]
        public async Task ParametrizedEventFuture_ReleasesOnlyTheSignalledKey()
        {
            var future = new ParametrizedEventFuture<string, int>();
            var a = future.ExpectEvent("AA", CancellationToken.None);
            var b = future.ExpectEvent("BB", CancellationToken.None);
            future.SignalEvent("BB", 7);
            Assert.Equal(7, await b.WaitAsync(Timeout));
            Assert.False(a.IsCompleted);
        }

        [Fact]
        public async Task RepeatingTask_RunsUntilStoppedAndSurvivesFailures()
        {
            var runs = 0;
            var thirdRun = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = new RepeatingTask(async token =>
            {
                var run = Interlocked.Increment(ref runs);
                if (run == 1)
                {
                    throw new InvalidOperationException("first run fails");
                }
                if (run == 3)
                {
                    thirdRun.TrySetResult(true);
                }
                await Task.Yield();
            }, 10);

            Assert.False(task.IsRunning);
            task.Run();
            Assert.True(task.IsRunning);
            await thirdRun.Task.WaitAsync(Timeout);

            await task.Stop().WaitAsync(Timeout);
            Assert.False(task.IsRunning);
            var runsAtStop = Volatile.Read(ref runs);
            await Task.Delay(100);
            Assert.Equal(runsAtStop, Volatile.Read(ref runs));
        }

        [Fact]
        public async Task RepeatingTask_StopCancelsARunningPieceOfWork()
        {
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = new RepeatingTask(async token =>
            {
                started.TrySetResult(true);
                await Task.Delay(System.Threading.Timeout.Infinite, token);
            }, 10);

            task.Run();
            await started.Task.WaitAsync(Timeout);
            await task.Stop().WaitAsync(Timeout);
            Assert.False(task.IsRunning);
        }

        [Fact]
        public async Task DelayCancellable_EndsQuietlyOnCancel()
        {
            using (var cts = new CancellationTokenSource(50))
            {
                await TaskTools.DelayCancellable(System.Threading.Timeout.Infinite, cts.Token).WaitAsync(Timeout);
            }
        }

        [Fact]
        public async Task AsyncQueue_ItemAfterACancelledWaitGoesToTheNextWait()
        {
            var queue = new AsyncQueue<int>();
            var cts = new CancellationTokenSource();
            var waiting = queue.DequeueAsync(cts.Token);
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

            queue.Enqueue(1);
            Assert.Equal(1, await queue.DequeueAsync().WaitAsync(Timeout));
        }
    }
}
