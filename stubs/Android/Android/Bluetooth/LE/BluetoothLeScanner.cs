// Stand-in for the Android API (Android.Bluetooth.LE.BluetoothLeScanner), not Android: no device advertises here,
// so a scan finds nothing unless the host hands it a result (DeliverScanResult).
using System.Collections.Generic;
using System.Linq;

namespace Android.Bluetooth.LE
{
    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        private readonly List<ScanCallback> _scans = new List<ScanCallback>();

        internal BluetoothLeScanner()
        {
        }

        /// <summary>
        /// Starts a scan reporting to <paramref name="callback"/>; a callback that is already scanning gets
        /// OnScanFailed(AlreadyStarted).
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (_scans)
            {
                if (!_scans.Contains(callback))
                {
                    _scans.Add(callback);
                    return;
                }
            }
            callback.OnScanFailed(ScanFailure.AlreadyStarted);
        }

        public void StopScan(ScanCallback callback)
        {
            lock (_scans)
            {
                _scans.Remove(callback);
            }
        }

        /// <summary>
        /// Host side: an advertisement is received; every running scan gets it (filters are not applied).
        /// </summary>
        public void DeliverScanResult(ScanResult result)
        {
            ScanCallback[] scans;
            lock (_scans)
            {
                scans = _scans.ToArray();
            }
            foreach (var scan in scans)
            {
                scan.OnScanResult(ScanCallbackType.AllMatches, result);
            }
        }
    }
}
