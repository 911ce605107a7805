/*
 * Pairs a predicate with a future so that code can wait for a scanned mesh proxy device that
 * matches it. EvaluateScan is called with each scan result and signals only matches. The wait
 * methods await the future and return either the device or its Id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureBleMeshProxy
    {
        public Guid Id { get; private set; }

        private readonly Predicate<BleMeshProxyDevice> _predicate;
        private readonly AutoResettingFuture<BleMeshProxyDevice> _future;

        public ScanResponseFutureBleMeshProxy(Predicate<BleMeshProxyDevice> predicate)
        {
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<BleMeshProxyDevice>();
        }

        public async Task<Guid> WaitForScan(CancellationToken token = default(CancellationToken))
        {
            var device = await WaitForScanDevice(token).ConfigureAwait(false);
            // Returns the matched device's own Id, not this waiter's Id.
            return device.Id;
        }

        public async Task<BleMeshProxyDevice> WaitForScanDevice(CancellationToken token = default(CancellationToken))
        {
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);
        
            return device;
        }

        public bool EvaluateScan(BleMeshProxyDevice response)
        {
            if(_predicate(response))
            {
                _future.SignalEvent(response);
                return true;
            }

            return false;
        }
    }
}
