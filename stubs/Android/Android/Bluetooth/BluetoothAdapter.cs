// Stand-in for the Android API (Android.Bluetooth.BluetoothAdapter), not Android: the device's one Bluetooth
// adapter, present and on, with an LE scanner.
using Android.Bluetooth.LE;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        private static readonly BluetoothAdapter _defaultAdapter = new BluetoothAdapter();
        private readonly BluetoothLeScanner _scanner = new BluetoothLeScanner();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter
        {
            get { return _defaultAdapter; }
        }

        public State State
        {
            get { return State.On; }
        }

        public bool IsEnabled
        {
            get { return State == State.On; }
        }

        /// <summary>
        /// The LE scanner; null while the adapter is not on.
        /// </summary>
        public BluetoothLeScanner BluetoothLeScanner
        {
            get { return IsEnabled ? _scanner : null; }
        }

        /// <summary>
        /// The callback of the scan API before API 21.
        /// </summary>
        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }
    }
}
