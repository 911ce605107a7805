/*
 * Lets a waiter pause until a BLE scan reports a mesh provisioning device that passes a given
 * predicate. Scan code feeds each result to EvaluateScan, which signals the future on a match and
 * returns true. WaitForScanDevice, or WaitForScan for just the device's Id, awaits that signal
 * with an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureBleMeshProvisioning
    {
        public Guid Id { get; private set; }

        private Predicate<BleMeshProvisioningDevice> _predicate;
        private AutoResettingFuture<BleMeshProvisioningDevice> _future;

        public ScanResponseFutureBleMeshProvisioning(Predicate<BleMeshProvisioningDevice> predicate)
        {
            // A fresh Guid for each waiter, unrelated to any device's Id.
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<BleMeshProvisioningDevice>();
        }

        public async Task<Guid> WaitForScan(CancellationToken token = default(CancellationToken))
        {
            var device = await WaitForScanDevice(token).ConfigureAwait(false);
            return device.Id;
        }

        public async Task<BleMeshProvisioningDevice> WaitForScanDevice(CancellationToken token = default(CancellationToken))
        {
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);
        
            return device;
        }

        public bool EvaluateScan(BleMeshProvisioningDevice response)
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
