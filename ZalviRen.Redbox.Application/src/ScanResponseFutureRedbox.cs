/*
 * Waits for a scanned Redbox device that satisfies a predicate. EvaluateScan tests each scan
 * result and signals the future on a match. WaitForScanDevice returns the device, and WaitForScan
 * returns its Id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureRedbox
    {
        public Guid Id { get; private set; }

        private Predicate<RedboxDevice> _predicate;
        private AutoResettingFuture<RedboxDevice> _future;

        public ScanResponseFutureRedbox(Predicate<RedboxDevice> predicate, bool provideDevice=false)
        {
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<RedboxDevice>();
        }

        /// <summary>
        /// Awaits the same signal as WaitForScanDevice and keeps only the device's Id.
        /// </summary>
        public async Task<Guid> WaitForScan(CancellationToken token = default(CancellationToken))
        {
            var device = await WaitForScanDevice(token).ConfigureAwait(false);
            return device.Id;
        }

        public async Task<RedboxDevice> WaitForScanDevice(CancellationToken token = default(CancellationToken))
        {
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);
        
            return device;
        }

        public bool EvaluateScan(RedboxDevice response)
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
