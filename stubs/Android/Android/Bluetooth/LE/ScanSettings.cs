// Stand-in for the Android API (Android.Bluetooth.LE.ScanSettings), not Android: scan settings (the scan mode).
namespace Android.Bluetooth.LE
{
    public sealed class ScanSettings : Java.Lang.Object
    {
        private ScanSettings(ScanMode scanMode)
        {
            ScanMode = scanMode;
        }

        public ScanMode ScanMode { get; }

        public sealed class Builder : Java.Lang.Object
        {
            private ScanMode _scanMode = ScanMode.LowPower;

            public Builder SetScanMode(ScanMode scanMode)
            {
                _scanMode = scanMode;
                return this;
            }

            public ScanSettings Build()
            {
                return new ScanSettings(_scanMode);
            }
        }
    }
}
