// Stand-in for the Android API (Android.Bluetooth.LE.ScanCallback), not Android: the scan callbacks, which the
// application overrides.
using System.Collections.Generic;

namespace Android.Bluetooth.LE
{
    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }

        public virtual void OnBatchScanResults(IList<ScanResult> results)
        {
        }

        public virtual void OnScanFailed(ScanFailure errorCode)
        {
        }
    }
}
