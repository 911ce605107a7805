/*
 * Waits for any scanned BLE device that a predicate accepts and reports the WRC information it
 * carries. EvaluateScan signals matching devices to the future. WaitForScanInfo awaits that signal
 * and extracts WrcInfo from the device's concrete type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Redbox.Application
{
    public class ScanResponseFutureWrc
    {
        public Guid Id { get; private set; }

        private readonly Predicate<IBleDevice> _predicate;
        private readonly AutoResettingFuture<IBleDevice> _future;

        public ScanResponseFutureWrc(Predicate<IBleDevice> predicate)
        {
            Id = Guid.NewGuid();
            _predicate = predicate;
            _future = new AutoResettingFuture<IBleDevice>();
        }

        /// <summary>
        /// Checks configuration, provisioning and proxy devices in that order; any other IBleDevice
        /// the predicate accepted yields null, as can a device whose WrcInfo is null.
        /// </summary>
        public async Task<BluetoothLE.Zone.Comm.WrcInfo> WaitForScanInfo(CancellationToken token = default(CancellationToken))
        {
            BluetoothLE.Zone.Comm.WrcInfo info = null;
            var device = await _future.ExpectEvent(token).ConfigureAwait(false);

            if (device is WrcJalrotraConfigDevice)
            {
                info = ((WrcJalrotraConfigDevice) device).WrcInfo;
            }
            else if (device is BleMeshProvisioningDevice)
            {
                info = ((BleMeshProvisioningDevice)device).WrcInfo;
            }
            else if (device is BleMeshProxyDevice)
            {
                info = ((BleMeshProxyDevice)device).WrcInfo;
            }
            else
            {
                return null;
            }

            return info;
        }

        public bool EvaluateScan(IBleDevice response)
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
