/*
 * Forwards each Android scan result to the adapter's NotifyDeviceScanned with the device, its RSSI
 * and the raw advertisement record bytes; the adapter then de-duplicates devices, updates its
 * device list and raises its scan events.
 */
using Android.Bluetooth.LE;
using System.Collections.Generic;
using System.Text;

namespace ZalviRen.Foundation.Android.BluetoothLE
{
    public class BleScanCallback : ScanCallback
    {
        private AndroidBleAdapter _adapter;

        public BleScanCallback(AndroidBleAdapter adapter)
        {
            _adapter = adapter;
        }

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            _adapter.NotifyDeviceScanned(result.Device, result.Rssi, result.ScanRecord.GetBytes());
        }

        /// <summary>
        /// Each batched result takes the same path as a single result, in list order.
        /// </summary>
        public override void OnBatchScanResults(IList<ScanResult> results)
        {
            foreach (var r in results)
            {
                _adapter.NotifyDeviceScanned(r.Device, r.Rssi, r.ScanRecord.GetBytes());
            }
        }

        public override void OnScanFailed(ScanFailure errorCode)
        {
        }
    }
}
