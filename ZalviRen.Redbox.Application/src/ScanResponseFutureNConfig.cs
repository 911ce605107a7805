/*
 * Waits for a scanned nConfig device that satisfies a predicate. Each scan result goes through
 * EvaluateScan, and a match is signalled to whoever awaits WaitForScanDevice or WaitForScan.
 * Cancelling the token ends the wait through the future.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureNConfig
    {
        public Guid Id { get; private set; }

        private Predicate<NConfigDevice> _predicate;
        private AutoResettingFuture<NConfigDevice> _future;

        public ScanResponseFutureNConfig(Predicate<NConfigDevice> predicate, bool provideDevice = false)
        {
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<NConfigDevice>();
        }

        public async Task<Guid> WaitForScan(CancellationToken token = default(CancellationToken))
        {
            var device = await WaitForScanDevice(token).ConfigureAwait(false);
            return device.Id;
        }

        public async Task<NConfigDevice> WaitForScanDevice(CancellationToken token = default(CancellationToken))
        {
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);
        
            return device;
        }

        public bool EvaluateScan(NConfigDevice response)
        {
            // Results that do not match return false and leave the waiter pending.
            if(_predicate(response))
            {
                _future.SignalEvent(response);
                return true;
            }

            return false;
        }
    }
}
