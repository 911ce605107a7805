// Stand-in for the Android API (Android.Bluetooth.LE.ScanResult), not Android: one received advertisement.
namespace Android.Bluetooth.LE
{
    public sealed class ScanResult : Java.Lang.Object
    {
        public ScanResult(BluetoothDevice device, ScanRecord scanRecord, int rssi, long timestampNanos)
        {
            Device = device;
            ScanRecord = scanRecord;
            Rssi = rssi;
            TimestampNanos = timestampNanos;
        }

        public BluetoothDevice Device { get; }

        public ScanRecord ScanRecord { get; }

        public int Rssi { get; }

        public long TimestampNanos { get; }
    }
}
