// Stand-in for the Android API (Android.Bluetooth.LE.ScanFilter), not Android: a scan filter by service UUID.
using Android.OS;

namespace Android.Bluetooth.LE
{
    public sealed class ScanFilter : Java.Lang.Object
    {
        private ScanFilter(ParcelUuid serviceUuid)
        {
            ServiceUuid = serviceUuid;
        }

        public ParcelUuid ServiceUuid { get; }

        public sealed class Builder : Java.Lang.Object
        {
            private ParcelUuid _serviceUuid;

            public Builder SetServiceUuid(ParcelUuid serviceUuid)
            {
                _serviceUuid = serviceUuid;
                return this;
            }

            public ScanFilter Build()
            {
                return new ScanFilter(_serviceUuid);
            }
        }
    }
}
