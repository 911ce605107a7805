/*
 * Waits for a scanned WRC configuration device that satisfies a predicate. Scan code passes each
 * result to EvaluateScan, which signals a match on the future and returns true. The wait methods
 * await that signal with an optional cancellation token and return the device or its Id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureWrcJalrotraConfig
    {
        public Guid Id { get; private set; }

        private readonly Predicate<WrcJalrotraConfigDevice> _predicate;
        private readonly AutoResettingFuture<WrcJalrotraConfigDevice> _future;

        public ScanResponseFutureWrcJalrotraConfig(Predicate<WrcJalrotraConfigDevice> predicate)
        {
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<WrcJalrotraConfigDevice>();
        }

        public async Task<Guid> WaitForScan(CancellationToken token = default(CancellationToken))
        {
            var device = await WaitForScanDevice(token).ConfigureAwait(false);
            return device.Id;
        }

        public async Task<WrcJalrotraConfigDevice> WaitForScanDevice(CancellationToken token = default(CancellationToken))
        {
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);
        
            return device;
        }

        /// <summary>
        /// Called once per scan result; returns false without signalling when the predicate rejects
        /// it.
        /// </summary>
        public bool EvaluateScan(WrcJalrotraConfigDevice response)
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
